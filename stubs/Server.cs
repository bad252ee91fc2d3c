// Stand-in for the OPC library's BGServer and BGGroup and for the OPC DA server behind them,
// which can't be had here: an in-memory server with a small address space of a robot cell.
// It answers to ServerName alone. Each call takes effect at once and answers later on a
// thread-pool thread, as a real server's callbacks do.
using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using OPC;
using OPCDA.NET.Controls;

namespace OPCDA.NET
{
	public class BGServer
	{
		/// <summary>The one server name that this stand-in answers to.</summary>
		public const string ServerName = "Stub.OpcDaServer.1";
		/// <summary>The fastest update rate [ms]; a faster requested rate is revised to it.</summary>
		public const int MinUpdateRate = 100;

		internal static readonly object sync = new object();
		internal static readonly Hashtable space = new Hashtable();
		bool connected = false;
		internal ArrayList groups = new ArrayList();

		static BGServer()
		{
			space["Cell1.Robot.Name"] = new ServerItem("Robot 1");
			space["Cell1.Robot.Speed"] = new ServerItem(250);
			space["Cell1.Robot.GripperClosed"] = new ServerItem(false);
			space["Cell1.Robot.PositionX"] = new ServerItem(412.5);
			space["Cell1.Robot.JointPositions"] = new ServerItem(new int[] { 0, 45, 90, 0, 30, 0 });
			space["Cell1.Robot.Programs"] = new ServerItem(new string[] { "Pick", "Place", "Home" });
		}

		public void Connect(string serverName, object tag, OnBGSrvConnect onConnected)
		{
			BGException ex = null;
			if (serverName == ServerName)
				connected = true;
			else
				ex = new BGException(HRESULTS.CO_E_CLASSSTRING, "No OPC server is registered as '" + serverName + "'.");
			Answer(delegate { onConnected(ex, tag); });
		}

		/// <summary>Adds a group; the group's client handle is not used by this stand-in.</summary>
		public void AddGroup(string name, bool active, int reqRate, int hClient, bool callbacksEnabled, DataChangeEventHandler onDataChange, object tag, OnBGSrvAddGroup onAdded)
		{
			BGException ex = null;
			BGGroup group = null;
			lock (sync)
			{
				if (!connected)
					ex = new BGException(HRESULTS.E_FAIL, "The server is not connected.");
				foreach (BGGroup g in groups)
					if (name != "" && g.name == name)
						ex = new BGException(HRESULTS.OPC_E_DUPLICATENAME, "A group named '" + name + "' exists already.");
				if (ex == null)
				{
					group = new BGGroup(this, name, Math.Max(reqRate, MinUpdateRate), active && callbacksEnabled ? onDataChange : null);
					groups.Add(group);
				}
			}
			Answer(delegate { onAdded(ex, group, tag); });
		}

		internal static void Answer(ThreadStart call) { ThreadPool.QueueUserWorkItem(delegate { call(); }); }

		/// <summary>Converts a value to the given type, or leaves it as it is for null.</summary>
		internal static object ToType(object value, Type type) { return type == null ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture); }
	}

	/// <summary>An item of the address space; Version counts its changes.</summary>
	class ServerItem
	{
		public object Value;
		public DateTime Timestamp = DateTime.Now;
		public int Version = 0;
		public ServerItem(object value) { Value = value; }
	}

	public class BGGroup
	{
		/// <summary>An added item; its server handle is its index in items + 1.</summary>
		class GroupItem
		{
			public OPCItemDef def;
			public ServerItem item;
			public int sentVersion = -1;
		}

		BGServer _srv;
		internal string name;
		int _updateRate;
		int _keepAliveRate = 0;
		DataChangeEventHandler _onDataChange;
		ArrayList items = new ArrayList();
		Timer timer = null;
		DateTime lastSent = DateTime.Now;

		public int UpdateRate { get { return _updateRate; } }
		public int KeepAliveRate { get { return _keepAliveRate; } set { _keepAliveRate = value; } }

		/// <summary>onDataChange is null for a group that sends no callbacks.</summary>
		internal BGGroup(BGServer srv, string grpName, int updateRate, DataChangeEventHandler onDataChange)
		{
			_srv = srv;
			name = grpName;
			_updateRate = updateRate;
			_onDataChange = onDataChange;
			if (onDataChange != null)
				timer = new Timer(new TimerCallback(onUpdate), null, updateRate, Timeout.Infinite);
		}

		public void AddItems(OPCItemDef[] defs, object tag, OnBGGrpAddItems onAdded)
		{
			OPCItemResult[] rslt = new OPCItemResult[defs.Length];
			int[] srvHandles = new int[defs.Length];
			lock (BGServer.sync)
			{
				for (int i = 0; i < defs.Length; i++)
				{
					rslt[i] = new OPCItemResult();
					GroupItem gi = new GroupItem();
					gi.def = defs[i];
					gi.item = (ServerItem)BGServer.space[defs[i].ItemID];
					if (gi.item == null)
						rslt[i].Error = HRESULTS.OPC_E_UNKNOWNITEMID;
					else if (HRESULTS.Failed(State(gi).Error))
						rslt[i].Error = HRESULTS.OPC_E_BADTYPE;
					else
					{
						items.Add(gi);
						rslt[i].HandleServer = srvHandles[i] = items.Count;
					}
				}
			}
			BGServer.Answer(delegate { onAdded(null, rslt, srvHandles, tag); });
		}

		public void Read(DAItemValue[] values, object tag, OnBGGrpRead onRead)
		{
			int[] reqErr = new int[values.Length];
			OPCItemState[] rslt = new OPCItemState[values.Length];
			lock (BGServer.sync)
			{
				for (int i = 0; i < values.Length; i++)
				{
					GroupItem gi = Find(values[i].ServerHandle);
					if (gi == null)
						reqErr[i] = HRESULTS.OPC_E_INVALIDHANDLE;
					else
						rslt[i] = State(gi);
				}
			}
			BGServer.Answer(delegate { onRead(null, reqErr, rslt, tag); });
		}

		/// <summary>Each written value is converted to the item's own type and stamped anew.</summary>
		public void Write(DAItemValue[] values, object tag, OnBGGrpWrite onWrite)
		{
			int[] reqErr = new int[values.Length];
			OPCWriteResult[] rslt = new OPCWriteResult[values.Length];
			lock (BGServer.sync)
			{
				for (int i = 0; i < values.Length; i++)
				{
					rslt[i] = new OPCWriteResult();
					GroupItem gi = Find(values[i].ServerHandle);
					if (gi == null)
						reqErr[i] = HRESULTS.OPC_E_INVALIDHANDLE;
					else
					{
						try
						{
							gi.item.Value = BGServer.ToType(values[i].Value, gi.item.Value.GetType());
							gi.item.Timestamp = DateTime.Now;
							gi.item.Version++;
						}
						catch (Exception)
						{
							rslt[i].Error = HRESULTS.OPC_E_BADTYPE;
						}
					}
				}
			}
			BGServer.Answer(delegate { onWrite(null, reqErr, rslt, tag); });
		}

		public void Remove(object tag, OnBGGrpRemoved onRemoved)
		{
			Dispose();
			BGServer.Answer(delegate { onRemoved(null, tag); });
		}

		/// <summary>Ends the group's callbacks and frees its name.</summary>
		public void Dispose()
		{
			lock (BGServer.sync)
			{
				if (timer != null)
					timer.Dispose();
				timer = null;
				_srv.groups.Remove(this);
			}
		}

		GroupItem Find(int hServer) { return hServer > 0 && hServer <= items.Count ? (GroupItem)items[hServer - 1] : null; }

		static OPCItemState State(GroupItem gi)
		{
			OPCItemState state = new OPCItemState();
			state.HandleClient = gi.def.HandleClient;
			state.TimeStampNet = gi.item.Timestamp;
			try
			{
				state.DataValue = BGServer.ToType(gi.item.Value, gi.def.RequestedDataType);
				state.Quality = OPCQuality.Good;
			}
			catch (Exception)
			{
				state.Error = HRESULTS.OPC_E_BADTYPE;
			}
			return state;
		}

		/// <summary>
		/// Sends the active items that changed since they were last sent. When nothing was sent
		/// for so long that the next period would pass the keep-alive rate, it sends an empty
		/// callback as the keep-alive.
		/// </summary>
		void onUpdate(object unused)
		{
			ArrayList changed = new ArrayList();
			lock (BGServer.sync)
			{
				if (timer == null)
					return;
				foreach (GroupItem gi in items)
				{
					if (gi.def.Active && gi.sentVersion != gi.item.Version)
					{
						gi.sentVersion = gi.item.Version;
						changed.Add(State(gi));
					}
				}
			}
			if (changed.Count > 0 || (_keepAliveRate > 0 && (DateTime.Now - lastSent).TotalMilliseconds + _updateRate >= _keepAliveRate))
			{
				lastSent = DateTime.Now;
				_onDataChange(this, new DataChangeEventArgs((OPCItemState[])changed.ToArray(typeof(OPCItemState))));
			}
			lock (BGServer.sync)
			{
				if (timer != null)
					timer.Change(_updateRate, Timeout.Infinite);
			}
		}
	}
}
