using System;
using System.ComponentModel;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Threading;
using System.Xml.Serialization;
using OPC;					//for HRESULTS
using OPCDA.NET;

namespace OPCDA.NET.Controls
{
	/// <summary>
	/// Event delegate for getting data changes.
	/// </summary>
	public delegate void DADataChange(DAItemValue[] Values);
	/// <summary>
	/// Message handler for asynchronous service responses from a group instance.
	/// </summary>
	/// <param name="ex">Execution resulting exception if not null</param>
	/// <param name="tag">Tag which was passed by the request</param>
	public delegate void DaRequestCompleted(BGException ex, object tag);
	/// <summary>
	/// Message handler for asynchronous read responses.
	/// </summary>
	/// <param name="ex">Execution exception or null if no exception</param>
	/// <param name="req">DAItemValue array given in parameter of the Read method to identify the requested items</param>
	/// <param name="tag">Tag which was passed by the Read request</param>
	public delegate void DAReadComplete(BGException ex, DAItemValue[] req, object tag);
	/// <summary>
	/// Message handler for asynchronous write responses.
	/// </summary>
	/// <param name="ex">Execution exception or null if no exception</param>
	/// <param name="req">DAItemValue array given in parameter of the Write method to identify the requested items</param>
	/// <param name="tag">Tag which was passed by the Write request</param>
	public delegate void DAWriteComplete(BGException ex, DAItemValue[] req, object tag);

	/// <summary>
	/// Summary description for DAGroup.
	/// </summary>
	[DefaultProperty("OwnerForm"), System.Drawing.ToolboxBitmap(typeof(DAGroup), "daGroup.bmp")]
	public class DAGroup : System.ComponentModel.Component
	{
		int	_rateRevised = 0;	
		BGException	_error = null;
		string _name = "";
		int _cHandle = 0;
		DAServer _daSrv = null;
		int _rateReq = 500;
		bool _initialActiveState = true;
		Form _ownerForm = null;
		bool _asyncCallbacksEnabled = true;
		int _asyncWTL = 10;
		int _keepAliveRate = 0;
		DAOpcItems _items = new DAOpcItems();
		DAItemSets _itemDefinitionSets = new DAItemSets();
		object _tag = null;

		internal bool _isCreated = false;

		private System.Threading.Timer keepAliveTimer = null;
		private System.ComponentModel.BackgroundWorker bgWorkerTO;
		private System.ComponentModel.IContainer FormContainer;
		ArrayList methodList;
		OPCItemDef[] addItemsDefs;
		OPCItemResult[] addItemsResult;
		int nextClientHandle;
		private BGGroup _group;	// this is the dependant element which must be dynamic allocated in case of class reuse

		/// <summary>
		/// Async group data change event.
		/// </summary>
		public event DADataChange DataChanged;

		#region top ad bottom generated code
		public DAGroup(System.ComponentModel.IContainer container)
		{
			InitializeComponent();
			FormContainer = container;
		}
		public DAGroup()
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
				keepAliveCheckStop();
				if (_group != null)
				{
					_group.Dispose();
					_group = null;
				}
			}
			base.Dispose( disposing );
		}

		#endregion
		#region Component Designer generated code
		private System.ComponentModel.Container components = null;

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.bgWorkerTO = new System.ComponentModel.BackgroundWorker();
		}
		#endregion

		#region properties
		[Browsable(false)]
		public int UpdRateRevised { get { return _rateRevised; } }

		/// <summary> get reference to BGGroup object </summary>
		[Browsable(false)]
		public BGGroup Grp { get { return _group; } }
		/// <summary> gets a BGException instance which contains the result of the last 
		/// asynchronous service call.
		/// </summary>
		[Browsable(false)]
		public BGException Error { get { return _error; } }

		[DefaultValue("")]
		[Category("OPC"), Browsable(true), Description("Optional name of the group in the server.")]
		public string Name { get { return _name; } set { _name = value; } }
		[DefaultValue(0)]
		[Category("OPC"), Browsable(true), Description("Client defined handle for the group. Identifies the group in server callbacks.")]
		public int ClientHandle { get { return _cHandle; } set { _cHandle = value; } }
		[DefaultValue(null)]
		[Category("OPC"), Browsable(true), Description("This OPC Server object is used for server access.")]
		public DAServer DAServer { get { return _daSrv; } set { _daSrv = value; } }
		[DefaultValue(500)]
		[Category("OPC"), Description("Defines the requested fastest rate [ms] of OPC server callbacks.")]
		public int UpdRateRequested { get { return _rateReq; } set { _rateReq = value; } }
		[DefaultValue(true)]
		[Category("OPC"), Description("Determines the initial active state of the group.")]
		public bool InitialActiveState { get { return _initialActiveState; } set { _initialActiveState = value; } }
		[DefaultValue(null)]
		[Category("OPC"), Browsable(true), Description("The Form object that uses this control and requires thread synchronization.")]
		public Form OwnerForm { get { return _ownerForm; } set { _ownerForm = value; } }
		[DefaultValue(true)]
		[Category("OPC"), Description("Determines wether the group enables the server callback handling for asynchronous handling.")]
		public bool AsyncCallbacksEnabled { get { return _asyncCallbacksEnabled; } set { _asyncCallbacksEnabled = value; } }
		[DefaultValue(10)]
		[Category("OPC"), Description("Determines the time limit in seconds for asyncchronous write responses.")]
		public int AsyncWriteTimeLimit{ get { return _asyncWTL; } set { _asyncWTL = value; } }
		[DefaultValue(0)]
		[Category("OPC"), Description("Determines the rate of OPC DA V3 keepAlive callbacks. A value of 0 disables or indicates a disabled KeepAlive handling. ")]
		public int KeepAliveRate { get { if (!DesignMode && _group != null) _keepAliveRate = _group.KeepAliveRate; return _keepAliveRate; } set { _keepAliveRate = value; if (!DesignMode) { if (_group != null) { _group.KeepAliveRate = value; if (_keepAliveRate == 0) keepAliveCheckStop(); else keepAliveCheckStart(); } } } }
		[Category("OPC"), Description("Names of OPC items added to this group."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Editor(typeof(ItemCollectionEditor), typeof(UITypeEditor))]
		public DAOpcItems Items { get { return _items; } set { _items = value; } }
		[Category("OPC"), Description("Sets of item defintions for read/write calls"), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Editor(typeof(ItemSetCollectionEditor), typeof(UITypeEditor))]
		public DAItemSets ItemDefinitionSets { get { return _itemDefinitionSets; } set { _itemDefinitionSets = value; } }
		[DefaultValue(null)]
		[Category("Tag"), Description("User defined data asociated with the object.")]
		public object Tag { get { return _tag; } set { _tag = value; } }
		[Category("OPC"), Browsable(false), Description("OPC items added to this group.")]
		public string[] ItemNames { get { string[] names = new string[_items.Count]; for (int i = 0; i < names.Length; i++) { names[i] = _items[i].ItemName; } return names; } }

		/// <summary>
		/// System.Boolean. Indicates the correct creation of this object at runtime.
		/// </summary>
		[Browsable(false)]
		public bool IsCreated {get{ return _isCreated;}}
		#endregion

		/// <summary>
		/// Collects the owner form's void instance methods that take one DAItemValue parameter. The
		/// parameter type is matched by namespace and name, not by type identity. Each item's
		/// HandlerName is then resolved against this list by name only, and the first match is
		/// used.
		/// </summary>
		void CheckHandlerNames()
		{
			methodList = new ArrayList();
			if (_ownerForm != null)
			{
				Type ownerType = _ownerForm.GetType();
				MethodInfo[] ownerMethods = ownerType.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);

				foreach(MethodInfo mi in ownerMethods)
				{
					if(mi.ReturnType == typeof(void))
					{
						ParameterInfo[] p = mi.GetParameters();
						if(p.Length==1)
						{
							Type ptype = p[0].ParameterType.UnderlyingSystemType;
							if(ptype.Namespace == "OPCDA.NET.Controls" && ptype.Name == "DAItemValue" )
								methodList.Add(mi);
						}
					}
				}
			}
			foreach (DAOpcItem item in _items)
			{
				if ((item.HandlerName != "") && (item.HandlerName != null))
				{
					item.userHandlerMethod = FindHandlerMethod(item.HandlerName);
					if (item.userHandlerMethod == null)
					{
						string ownerName="??";
						if (_ownerForm != null)
							ownerName = _ownerForm.Name;
						// A missing handler shows a modal dialog during Create. Choosing Yes ends
						// the application; choosing No leaves the item without a handler.
						DialogResult res = MessageBox.Show("The method "+item.HandlerName+" assigned to item "+item.ItemName + " doesn't exist in the class " + ownerName + ". Callbacks will not be handled. Terminate the application?","DAGroup Configuration Check",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
						if (res == DialogResult.Yes)
							Application.Exit();
					}
				}
			}
		}
		MethodInfo FindHandlerMethod(string name)
		{
			foreach (MethodInfo mi in methodList)
			{
				if (mi.Name == name)
					return mi;
			}			
			return null;
		}
		void keepAliveCheckStart()
		{
			if (keepAliveTimer == null)
				keepAliveTimer = new System.Threading.Timer(new TimerCallback(onKeepAliveCheck), null, _keepAliveRate, _keepAliveRate);
			else
				keepAliveTimer.Change(_keepAliveRate, _keepAliveRate);

		}
		void keepAliveCheckStop()
		{
			if (keepAliveTimer != null)
			{
			    keepAliveTimer.Dispose();
			    keepAliveTimer = null;
			}
		}
		void keepAliveCheckKick()
		{
			if (keepAliveTimer != null)
					keepAliveTimer.Change(_keepAliveRate, _keepAliveRate);
		}
		void onKeepAliveCheck(object tag)
		{
			// This runs on a thread pool timer thread, not the UI thread, and repeats every
			// interval until a callback arrives or the check is stopped.
			_daSrv.daGeneralNotification("KeepAlive expired",new BGException(HRESULTS.E_FAIL, "No server callback received within the defined keepAlive interval."),null);
		}

		/// <summary>Creates the OPC Group asynchronously (in background thread)
		/// If creation successful, this method calls the Connect method of the DAServer object.
		/// </summary>
		/// <param name="tag">A custom object placed in onCreated method as argument to synchronize the request-response calls.</param>
		/// <param name="onCreated">Callback method which is called by this object when the request completes.</param>
		public void Create(object tag, DaRequestCompleted onCreated)
		{
			// Restarting at 0 keeps each item's client handle equal to its index in Items, which
			// _group_DataChanged relies on.
			nextClientHandle = 0;
			CheckHandlerNames();

			// With a handler, the failure is reported through it. Without one, it is thrown.
			if (_daSrv == null)
			{
				if (onCreated != null)
				{
					onCreated(new BGException(HRESULTS.E_FAIL,"There is no DAServer object defined. Server access is not possible."),tag);
					return;
				}
				else
					throw new Exception("There is no DAServer object defined. Server access is not possible.");
			}
			if (_isCreated) 
			{
				if (onCreated != null)
					onCreated(new BGException(262159,"This group is already in created state.  "), tag);
				else
					_daSrv.daGeneralNotification("This group is already in created state.  ",null,tag);
				return;
			}
			ReqInfo info = new ReqInfo(tag,onCreated);

			// When the server isn't connected yet, creation continues in onConnected. The same
			// ReqInfo travels through Connect, AddGroup and AddItems, so the caller's tag and
			// handler reach the final completion.
			if (!_daSrv.isConnected)
			{
				_daSrv.Connect(info, new DaRequestCompleted(onConnected));
				return;
			}
			_daSrv.Srv.AddGroup(_name, _initialActiveState, _rateReq, _cHandle, _asyncCallbacksEnabled, new DataChangeEventHandler(_group_DataChanged), info, new OnBGSrvAddGroup (onGroupAdded));
			if (_keepAliveRate > 0)
				keepAliveCheckStart();
		}
		void onConnected(BGException ex, object tag)
		{
			ReqInfo info = (ReqInfo)tag;
			if (ex == null)
			{
				_daSrv.Srv.AddGroup(_name, _initialActiveState, _rateReq, _cHandle, _asyncCallbacksEnabled, new DataChangeEventHandler(_group_DataChanged), info, new OnBGSrvAddGroup (onGroupAdded));
			}
			else
			{
				if (info.completeHnd != null)
					info.completeHnd(ex, info.tag);
				else
					_daSrv.daGeneralNotification("Exception at Connect",ex,info.tag);
			}
		}

		void onGroupAdded(BGException ex, BGGroup group, object tag)
		{
			ReqInfo info = (ReqInfo)tag;
			if (ex != null)
			{
				_error = ex;
				keepAliveCheckStop();
				if (info.completeHnd != null)
					info.completeHnd(ex, info.tag);
				else
					_daSrv.daGeneralNotification("AddGroup failed.", ex, info.tag);
			}
			else 
			{
				// The group is marked created and registered with the server before its items are
				// added, so a later AddItems failure leaves it created.
				_isCreated = true;
				_daSrv.daGroups.Add(this);
				_group = group;
				// A KeepAliveRate set before Create is handed to the group and starts the watchdog.
				if (_keepAliveRate > 0)
					KeepAliveRate = _keepAliveRate;
				// The server may revise the requested rate; the revised value is kept for
				// UpdRateRevised.
				_rateRevised = _group.UpdateRate;
				addItemsDefs = new OPCItemDef[_items.Count];
				for (int i = 0; i < _items.Count; i++)
				{
					addItemsDefs[i] = new OPCItemDef(_items[i].ItemName, _items[i].Active, nextClientHandle++, _items[i].ReqType);
				}
				ReqAddItemsInfo addInfo = new ReqAddItemsInfo();
				addInfo.rinf = info;
				addInfo.idefs = addItemsDefs;
				_group.AddItems(addItemsDefs, addInfo, new OnBGGrpAddItems(onItemsAdded));
			}
		}

		/// <summary>
		/// The completion handler can be called several times: once for each item the server
		/// rejected, then once more with null. The group stays created even when items fail.
		/// </summary>
		void onItemsAdded(BGException ex, OPCItemResult[] rslt, int[] srvHandles, object tag)
		{
			ReqAddItemsInfo addInfo = (ReqAddItemsInfo)tag;
			if (ex != null)
			{
				_error = ex;
				if (addInfo.rinf.completeHnd != null)
					addInfo.rinf.completeHnd(ex, addInfo.rinf.tag);
				else
					_daSrv.daGeneralNotification("AddItems failed.", ex, addInfo.rinf.tag);
			}
			else
			{
				for (int i = 0; i < rslt.Length; i++)
				{
					if (HRESULTS.Failed(rslt[i].Error))
					{
						// The result array corresponds to the definitions by index, so rslt[i]
						// belongs to idefs[i].
						DAOpcItem item = Items.GetByID(addInfo.idefs[i].ItemID);
						if (item != null)
						{
							item._error = rslt[i].Error;
						}
						BGException ex1 = new BGException(rslt[i].Error,"AddItems failed for item "+addInfo.idefs[i].ItemID+"  with error 0x"+rslt[i].Error.ToString("X"));
						if(addInfo.rinf.completeHnd != null)
							addInfo.rinf.completeHnd(ex1, addInfo.rinf.tag);
						else
							_daSrv.daGeneralNotification("AddItems failed.", ex1, addInfo.rinf.tag);
					}
				}
				addItemsResult = rslt;

				// Definitions in the item sets are matched to added items by ItemID and take their
				// server handle, client handle and error. The first match wins, and a definition
				// with no match keeps its previous values.
				foreach (DAItemSet set in ItemDefinitionSets)
				{
					foreach (DAItemValue itdef in set)
					{
						for (int i = 0; i < rslt.Length; i++)
						if (addInfo.idefs[i].ItemID == itdef.ItemID)
						{
						    itdef.ServerHandle = rslt[i].HandleServer;
							itdef.ClientHandle = addInfo.idefs[i].HandleClient;
							itdef.Error = rslt[i].Error;
							break;
						}
					}
				}
				if (addInfo.rinf.completeHnd != null)
					addInfo.rinf.completeHnd(null, addInfo.rinf.tag);
			}
		}

		/// <summary>
		/// Removes the created group from the server.
		/// </summary>
		/// <param name="tag">A parameter which passes a user object (e.g. class instance) to the response method.</param>
		/// <param name="onCompleted">Client method invoked after the operation has been completed.</param>
		public void Remove(object tag, DaRequestCompleted onCompleted)
		{
			if (!_isCreated) 
			{
				// Removing a group that isn't created completes at once with no error.
				if (onCompleted != null)
					onCompleted(null,tag);
				return;
			}
			// The group is marked not created, unregistered and its watchdog stopped before the
			// server answers, so a failed removal still leaves it locally removed.
			ReqInfo info = new ReqInfo(tag, onCompleted);
			_isCreated = false;
			_daSrv.daGroups.Remove(this);
			keepAliveCheckStop();
			_group.Remove(info, new OnBGGrpRemoved(onRemoved));
		}

		void onRemoved(BGException ex, object tag)
		{
			ReqInfo info = (ReqInfo)tag;
			if (ex == null)
			{
				if(info.completeHnd != null)
					info.completeHnd(ex, info.tag);
			}
			else
			{
				if (info.completeHnd != null)
					info.completeHnd(ex, info.tag);
				else
					_daSrv.daGeneralNotification("Exception at Remove Group",ex,info.tag);
			}
		}

		/// <summary>
		/// Releases the server object. Call this method before the application terminates.
		/// </summary>
		public void Dispose()
		{
			// The watchdog is stopped before the group is released, so it can't report after the
			// group is gone.
			keepAliveCheckStop();
			if (_group != null)
			{
				_group.Dispose();
				_group = null;
			}
			base.Dispose();
		}

		/// <summary>
		/// Response methdod for AsynchRefresh.
		/// Fires DAGroup DataChanged event or triggers called individual item handlers 
		/// when the Refresh method or the server is sending data changes if there is no
		/// object defined as owner with thread synchronization behaviour. 
		/// </summary>
		/// <param name="sender">Delegate triggering object</param>
		/// <param name="e">DataChange event parameter which contains changed (or requested) OpcItem values</param>
		void _group_DataChanged(object sender, DataChangeEventArgs e)
		{
			// The watchdog is restarted before the empty check, so a callback with no item states
			// still counts as a sign of life.
			keepAliveCheckKick();
			if (e.sts == null || e.sts.Length == 0)
				return;
			if (_ownerForm != null && _ownerForm.InvokeRequired) 
			{
				// This re-enters the method on the owner form's UI thread and blocks until it
				// finishes. The kick then runs a second time, which only restarts the timer again.
				_ownerForm.Invoke(new DataChangeEventHandler(_group_DataChanged),new object[]{sender, e});
			}
			else
			{
				// Items served by neither a handler method nor a bound control are collected here
				// and raised together through DataChanged.
				ArrayList todoList = new ArrayList();
				for (int i = 0; i < e.sts.Length; i++)
				{
					bool hasServed = false;
					DAItemValue itemValue = null;
					OPCItemState itemState = e.sts[i];
					int clientHandle = itemState.HandleClient;
					// Client handles are assigned from 0 in _items order in onGroupAdded, so the
					// handle the server returns is the item's index here. Reordering, inserting or
					// removing items after Create breaks this lookup.
					DAOpcItem item = _items[clientHandle];
					if (item.userHandlerMethod != null)
					{
						hasServed = true;
						itemValue = new DAItemValue();
						itemValue.ItemID=item.ItemName;
						itemValue.Alias= item.Alias;
						itemValue.Value=itemState.DataValue;
						itemValue.Quality=new OPCQuality(itemState.Quality);
						itemValue.Timestamp= itemState.TimeStampNet;
						itemValue.Error = itemState.Error;
						try
						{
							// A handler exception is reported and does not stop the handling of
							// the remaining items in this callback.
							item.userHandlerMethod.Invoke(_ownerForm, new object[] {itemValue});
						}
						catch (Exception exc)
						{
							_daSrv.daGeneralNotification("Exception in daGroup DataChange handler: "+exc.Message,new BGException(HRESULTS.E_FAIL,"Exception in daGroup DataChange handler",exc),e);
						}
					}

					if (item.VisualControl.Instance != null )
					{
						hasServed = true;
						Type type = item.VisualControl.Instance.GetType();
						if(item.VisualControl.AssignToTagProperty)
						{
							PropertyInfo tagInfo = type.GetProperty("Tag");
							if (tagInfo != null)
							{
								// itemValue is built at most once per item state and shared by the
								// handler, the Tag property and the bound property.
								if (itemValue == null)
								{
									itemValue = new DAItemValue();
									itemValue.ItemID=item.ItemName;
									itemValue.Alias= item.Alias;
									itemValue.Value=itemState.DataValue;
									itemValue.Quality=new OPCQuality(itemState.Quality);
									itemValue.Timestamp= itemState.TimeStampNet;
									itemValue.Error = itemState.Error;
								}
								tagInfo.SetValue(item.VisualControl.Instance, itemValue, null);
							}
						}

						// Only string, string[], Int32, bool, decimal, OPCItemState, DAItemValue
						// and object properties are written; other property types are left
						// unchanged. Conversion failures, including a null DataValue, are reported
						// by the catch below and are not thrown.
						PropertyInfo pInfo = type.GetProperty(item.VisualControl.PropertyName);
						if(pInfo!=null)
						{
							try
							{
								if(pInfo.PropertyType.IsArray)
								{
									if (pInfo.PropertyType == typeof(string[]))
									{
										Type valueType = itemState.DataValue.GetType();

										if (valueType.IsArray)
										{
											if (valueType == typeof(string[]))
												pInfo.SetValue(item.VisualControl.Instance, itemState.DataValue, null);
											else if (valueType == typeof(int[]))
											{
												// Each element is converted separately, e.g.
												// int[]{3, 7} becomes {"3", "7"}. Array types other
												// than string[] and int[] are ignored.
												string[] strArr = new string[((int[])(itemState.DataValue)).Length];
												for (int j = 0; j < strArr.Length; j++)
													strArr[j] = ((int[])(itemState.DataValue))[j].ToString();
												pInfo.SetValue(item.VisualControl.Instance, strArr, null);
											}
										}
										else
											pInfo.SetValue(item.VisualControl.Instance, new string[]{itemState.DataValue.ToString()}, null);							
									}
								}
								else
								{
									if (pInfo.PropertyType == typeof(string))
										pInfo.SetValue(item.VisualControl.Instance, itemState.DataValue.ToString(), null);							
									else if (pInfo.PropertyType == typeof(Int32))
										pInfo.SetValue(item.VisualControl.Instance, Convert.ToInt32( itemState.DataValue), null);							
									else if (pInfo.PropertyType == typeof(bool))
										pInfo.SetValue(item.VisualControl.Instance, Convert.ToBoolean( itemState.DataValue), null);							
									else if (pInfo.PropertyType == typeof(decimal))
										pInfo.SetValue(item.VisualControl.Instance, Convert.ToDecimal(itemState.DataValue), null);							
									else if (pInfo.PropertyType == typeof(OPCItemState))
										pInfo.SetValue(item.VisualControl.Instance, itemState, null);
									else if (pInfo.PropertyType == typeof(DAItemValue) || pInfo.PropertyType == typeof(object))
									{
										if (itemValue==null)
										{
											itemValue = new DAItemValue();
											itemValue.ItemID=item.ItemName;
											itemValue.Alias= item.Alias;
											itemValue.Value=itemState.DataValue;
											itemValue.Quality=new OPCQuality(itemState.Quality);
											itemValue.Timestamp= itemState.TimeStampNet;
											itemValue.Error = itemState.Error;
										}
										pInfo.SetValue(item.VisualControl.Instance, itemValue, null);
									}
								}
							}
							catch(Exception exc)
							{
								_daSrv.daGeneralNotification("Exception in daGroup DataChange handler at writing value into the control property."+exc.Message,new BGException(HRESULTS.E_FAIL,"",exc), item.VisualControl.Instance);
							}
						}
					}

					if(!hasServed)
					{
						if (itemValue==null)
						{
							itemValue = new DAItemValue();
							itemValue.ItemID=item.ItemName;
							itemValue.Alias= item.Alias;
							itemValue.Value=itemState.DataValue;
							itemValue.Quality=new OPCQuality(itemState.Quality);
							itemValue.Timestamp= itemState.TimeStampNet;
							itemValue.Error = itemState.Error;
						}
						todoList.Add(itemValue);
					}
				}

				if (DataChanged != null && todoList.Count>0)
					DataChanged((DAItemValue[]) todoList.ToArray(typeof(DAItemValue)));
			}
		}

		/// <summary>
		/// Writes an array of item values as item definitions asynchronously.
		/// </summary>
		/// <param name="values">Item values to write.</param>
		/// <param name="tag">User defined object which passed out with the response.</param>
		/// <param name="onCompleted">Is called at the write completion.</param>
		public void Write(DAItemValue[] values, object tag, DAWriteComplete onCompleted)
		{
			WriteInfo info = new WriteInfo();
			info.req = values;
			info.tag = tag;
			info.hndlr = onCompleted;
			// Requires a created group, since _group is only set in onGroupAdded. onCompleted is
			// always invoked by OnWrite and so must not be null.
			_group.Write(values, info, new OnBGGrpWrite(OnWrite));
		}
		
		/// <summary>A method which is called by the DAGroup after a write comletion event.
		/// If the ex parameter is not null, the write request failed.
		/// </summary>
		/// <param name="ex">Exception object. Includes the failure reasons.</param>
		/// <param name="rslt">The result array corresponds with the definition array of the write request by its indexes.</param>
		/// <param name="tag">User defined data to identify the request.</param>
		private void OnWrite(BGException ex, int[] reqErr, OPCWriteResult[] rslt, object tag)
		{
			WriteInfo info = (WriteInfo)tag;
			if (ex == null && rslt != null)
			{
				for (int i = 0; i < rslt.Length; i++)
				{
					// A failed per-item request error takes precedence over the write result for
					// that index. The caller's array is updated in place and handed back.
					if (reqErr != null && HRESULTS.Failed(reqErr[i]))
						info.req[i].Error = reqErr[i];
					else
					{
						info.req[i].Error = rslt[i].Error;
					}
				}
			}
			info.hndlr(ex, info.req, info.tag);
		}

		/// <summary>Reads an array of item values as item definitions asynchronously.
		/// Because of being asynchronous, the values can be provided later as response.
		/// The parameter items are identical with the corresponding response parameters.
		/// This mechanism ensures the assignment of response items independent of the 
		/// response order.
		/// </summary>
		/// <param name="itemDefs">Item defs as server handles or item names along with client handles</param>
		/// <param name="tag">User defined object which passed out with the response.</param>
		/// <param name="onCompleted">Handler method called at the response event.</param>
		public void Read(DAItemValue[] itemDefs, object tag, DAReadComplete onCompleted)
		{
			ReadInfo info = new ReadInfo();
			info.req = itemDefs;
			info.tag = tag;
			info.hndlr = onCompleted;
			// Requires a created group, since _group is only set in onGroupAdded. onCompleted is
			// always invoked by OnRead and so must not be null.
			_group.Read(itemDefs, info, new OnBGGrpRead(OnRead));			
		}
		
		/// <summary>A method which serves as 
		/// response for the Read method.
		/// If ex parameter is not null, the request failed. Otherwise, the result
		/// array is filled corresponding with the item definition array.
		/// </summary>
		/// <param name="ex">Exception object. Nul value indicates a successfull request. Otherwise failure is indicated.</param>
		/// <param name="rslt">OPC item state array corresponding to the item definition array</param>
		/// <param name="tag">User defined data to identify the request.</param>
		private void OnRead(BGException ex, int[] reqErr, OPCItemState[] rslt, object tag)
		{
			ReadInfo info = (ReadInfo)tag;
			if (ex == null && rslt != null)
			{
				for (int i = 0; i < rslt.Length; i++)
				{
					// A failed per-item request error is stored and the value, quality and
					// timestamp of that entry are left unchanged.
					if (reqErr != null && HRESULTS.Failed(reqErr[i]))
						info.req[i].Error = reqErr[i];
					else
					{
						info.req[i].Error = rslt[i].Error;
						info.req[i].Value = rslt[i].DataValue;
						info.req[i].Quality= new OPCQuality(rslt[i].Quality);
						// The Specified flags mark quality and timestamp as present only for
						// entries the server actually returned.
						info.req[i].QualitySpecified = true;
						info.req[i].Timestamp = rslt[i].TimeStampNet;
						info.req[i].TimestampSpecified = true;
					}
				}
			}
			info.hndlr(ex, info.req, info.tag);
		}

		#region helper classes
		/// <summary>
		/// Keeps the definitions sent to AddItems so that results can be mapped back by index.
		/// </summary>
		private class ReqAddItemsInfo
		{
			public ReqInfo rinf;
			public OPCItemDef[] idefs;
		}
		/// <summary>
		/// Carries the caller's tag and completion handler through the asynchronous creation chain.
		/// </summary>
		private class ReqInfo
		{
			public object tag;
			public DaRequestCompleted completeHnd;
			public ReqInfo(object tg, DaRequestCompleted hnd)
			{
				tag = tg;
				completeHnd = hnd;
			}
		}
		private class ReadInfo
		{
			public DAItemValue[] req;
			public object tag;
			public DAReadComplete hndlr;
		}

		private class WriteInfo
		{
			public DAItemValue[] req;
			public object tag;
			public DAWriteComplete hndlr;
		}
		#endregion
	}
}
