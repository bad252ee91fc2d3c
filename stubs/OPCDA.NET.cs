// Stand-in for the OPCDA.NET client library, which can't be had here: the types that DAGroup
// and DAServer use. BGServer and BGGroup (Server.cs) are the stand-in server behind them.
using System;

namespace OPCDA.NET
{
	/// <summary>Failure of a server call, with its HRESULT as HResult.</summary>
	public class BGException : Exception
	{
		public BGException(int code, string message) : this(code, message, null) {}
		public BGException(int code, string message, Exception inner) : base(message, inner) { HResult = code; }
	}

	public delegate void DataChangeEventHandler(object sender, DataChangeEventArgs e);
	public delegate void OnBGSrvConnect(BGException ex, object tag);
	public delegate void OnBGSrvAddGroup(BGException ex, BGGroup group, object tag);
	public delegate void OnBGGrpAddItems(BGException ex, OPCItemResult[] rslt, int[] srvHandles, object tag);
	public delegate void OnBGGrpRemoved(BGException ex, object tag);
	public delegate void OnBGGrpRead(BGException ex, int[] reqErr, OPCItemState[] rslt, object tag);
	public delegate void OnBGGrpWrite(BGException ex, int[] reqErr, OPCWriteResult[] rslt, object tag);

	public class DataChangeEventArgs : EventArgs
	{
		public OPCItemState[] sts;
		public DataChangeEventArgs(OPCItemState[] states) { sts = states; }
	}

	public class OPCItemState
	{
		public int HandleClient;
		public object DataValue;
		public short Quality;
		public DateTime TimeStampNet;
		public int Error;
	}

	/// <summary>An OPC quality word; its two top bits give the quality class.</summary>
	public class OPCQuality
	{
		public const short Good = 0xC0;
		short _quality;
		public OPCQuality(short quality) { _quality = quality; }
		public override string ToString() { return (_quality & 0xC0) == Good ? "Good" : (_quality & 0xC0) == 0x40 ? "Uncertain" : "Bad"; }
	}

	public class OPCItemDef
	{
		public string ItemID;
		public bool Active;
		public int HandleClient;
		/// <summary>Type the values are converted to, or null for the item's own type.</summary>
		public Type RequestedDataType;
		public OPCItemDef(string id, bool active, int hClient, Type reqType) { ItemID = id; Active = active; HandleClient = hClient; RequestedDataType = reqType; }
	}

	public class OPCItemResult
	{
		public int HandleServer;
		public int Error;
	}

	public class OPCWriteResult
	{
		public int Error;
	}
}
