using System;
using System.Collections;
using System.ComponentModel;

namespace OPCDA.NET.Controls
{
	/// <summary>
	/// Event delegate for notifications that no completion handler takes.
	/// </summary>
	public delegate void DAGeneralNotification(string message, BGException ex, object tag);

	/// <summary>
	/// Connection to an OPC DA server, shared by the DAGroup components that use it.
	/// </summary>
	public class DAServer : System.ComponentModel.Component
	{
		string _serverName = "";
		bool _isConnected = false;
		BGServer _srv = new BGServer();
		ArrayList _daGroups = new ArrayList();

		/// <summary>
		/// Raised on the reporting thread for failures and events without a completion handler,
		/// such as an expired keep-alive of a group.
		/// </summary>
		public event DAGeneralNotification GeneralNotification;

		[DefaultValue("")]
		[Category("OPC"), Browsable(true), Description("Name of the OPC server to connect to.")]
		public string ServerName { get { return _serverName; } set { _serverName = value; } }
		[Browsable(false)]
		public bool isConnected { get { return _isConnected; } }
		/// <summary> get reference to BGServer object </summary>
		[Browsable(false)]
		public BGServer Srv { get { return _srv; } }
		/// <summary> the created groups on this server </summary>
		[Browsable(false)]
		public ArrayList daGroups { get { return _daGroups; } }

		/// <summary>Connects to the server asynchronously.</summary>
		/// <param name="tag">A custom object handed to onConnected.</param>
		/// <param name="onConnected">Callback method which is called when the request completes.</param>
		public void Connect(object tag, DaRequestCompleted onConnected)
		{
			_srv.Connect(_serverName, new object[] { tag, onConnected }, new OnBGSrvConnect(onSrvConnected));
		}
		void onSrvConnected(BGException ex, object tag)
		{
			object[] req = (object[])tag;
			_isConnected = (ex == null);
			((DaRequestCompleted)req[1])(ex, req[0]);
		}

		/// <summary>Raises GeneralNotification.</summary>
		public void daGeneralNotification(string message, BGException ex, object tag)
		{
			DAGeneralNotification hnd = GeneralNotification;
			if (hnd != null)
				hnd(message, ex, tag);
		}
	}
}
