using System;
using OPCDA.NET;

namespace OPCDA.NET.Controls
{
	/// <summary>
	/// Value of an OPC item with its quality, timestamp and error, as a DAGroup hands it to
	/// handlers and the DataChanged event. In an item set it also defines an item for Read
	/// and Write by its server handle.
	/// </summary>
	public class DAItemValue
	{
		string _itemID = "";
		string _alias = "";
		object _value = null;
		OPCQuality _quality = null;
		bool _qualitySpecified = false;
		DateTime _timestamp = DateTime.MinValue;
		bool _timestampSpecified = false;
		int _error = 0;
		int _serverHandle = 0;
		int _clientHandle = 0;

		public string ItemID { get { return _itemID; } set { _itemID = value; } }
		public string Alias { get { return _alias; } set { _alias = value; } }
		public object Value { get { return _value; } set { _value = value; } }
		public OPCQuality Quality { get { return _quality; } set { _quality = value; } }
		public bool QualitySpecified { get { return _qualitySpecified; } set { _qualitySpecified = value; } }
		public DateTime Timestamp { get { return _timestamp; } set { _timestamp = value; } }
		public bool TimestampSpecified { get { return _timestampSpecified; } set { _timestampSpecified = value; } }
		public int Error { get { return _error; } set { _error = value; } }
		public int ServerHandle { get { return _serverHandle; } set { _serverHandle = value; } }
		public int ClientHandle { get { return _clientHandle; } set { _clientHandle = value; } }
	}
}
