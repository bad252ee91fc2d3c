/*
 * Tests drive DAGroup against the in-memory server named BGServer.ServerName, each group on a
 * DAServer of its own with an owner form that has a window handle. Asynchronous calls set a flag
 * in their completion, and WaitFor pumps the test thread's messages until it is set, so work that
 * DAGroup marshals to the owner form can run meanwhile. The address space is static and shared by
 * all server instances, so writes go only to Cell1.Robot.Name with a fresh Guid, and tests of
 * Cell1.Robot.Speed can still expect its initial 250.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using OPC;
using OPCDA.NET;
using OPCDA.NET.Controls;
using Xunit;

public class DAGroupTests
{
	/// <summary>An owner form with handler methods that DAOpcItem.HandlerName names.</summary>
	class OwnerForm : Form
	{
		public ArrayList values = new ArrayList();
		public int handlerThread;
		/// <summary>
		/// A handle is needed before anything can be invoked onto the form's thread; the form is
		/// never shown.
		/// </summary>
		public OwnerForm() { CreateHandle(); }
		/// <summary>
		/// The thread id lets a test check that the handler ran on the form's thread, which is the
		/// test thread.
		/// </summary>
		void OnValue(DAItemValue value) { handlerThread = Thread.CurrentThread.ManagedThreadId; values.Add(value); }
		void Throws(DAItemValue value) { throw new InvalidOperationException("handler failed"); }
	}

	/// <summary>Pumps the test thread's messages until done() holds, for at most five seconds.</summary>
	static void WaitFor(Func<bool> done)
	{
		DateTime end = DateTime.Now.AddSeconds(5);
		while (!done() && DateTime.Now < end)
		{
			// Runs messages posted to this thread; without it, marshaled handlers and completions
			// would never run and every wait would time out.
			Application.DoEvents();
			Thread.Sleep(10);
		}
		Assert.True(done());
	}

	static void Pump(int milliseconds)
	{
		DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
		WaitFor(delegate { return DateTime.Now >= end; });
	}

	static DAOpcItem Item(string name, string handler)
	{
		DAOpcItem item = new DAOpcItem();
		item.ItemName = name;
		item.HandlerName = handler;
		return item;
	}

	static DAOpcItem Bind(string name, Control control, string property)
	{
		DAOpcItem item = Item(name, null);
		item.VisualControl.Instance = control;
		item.VisualControl.PropertyName = property;
		return item;
	}

	/// <summary>A group set up as a form's designer would, on a server of its own.</summary>
	static DAGroup NewGroup(Form form, params DAOpcItem[] items)
	{
		DAServer server = new DAServer();
		server.ServerName = BGServer.ServerName;
		DAGroup group = new DAGroup();
		group.DAServer = server;
		group.OwnerForm = form;
		// 100 equals BGServer.MinUpdateRate, so the rate is not revised and updates come as fast
		// as allowed.
		group.UpdRateRequested = 100;
		foreach (DAOpcItem item in items)
			group.Items.Add(item);
		return group;
	}

	/// <summary>Adds an item set with one definition to the group.</summary>
	static DAItemSet Define(DAGroup group, string itemID)
	{
		DAItemSet set = new DAItemSet();
		set.Add(new DAItemValue());
		set[0].ItemID = itemID;
		group.ItemDefinitionSets.Add(set);
		return set;
	}

	static ArrayList Notes(DAServer server)
	{
		// Synchronized, as notifications are raised on the reporting thread while the test thread
		// reads the list.
		ArrayList notes = ArrayList.Synchronized(new ArrayList());
		server.GeneralNotification += delegate(string message, BGException ex, object tag) { notes.Add(message); };
		return notes;
	}

	/// <summary>Creates the group and returns the completion's exception.</summary>
	static BGException Create(DAGroup group)
	{
		BGException error = null;
		bool done = false;
		group.Create(null, delegate(BGException ex, object tag) { error = ex; done = true; });
		WaitFor(delegate { return done; });
		return error;
	}

	static void Read(DAGroup group, DAItemValue value)
	{
		bool done = false;
		group.Read(new DAItemValue[] { value }, null, delegate { done = true; });
		WaitFor(delegate { return done; });
	}

	static void Write(DAGroup group, DAItemValue value)
	{
		bool done = false;
		group.Write(new DAItemValue[] { value }, null, delegate { done = true; });
		WaitFor(delegate { return done; });
	}

	[Fact]
	public void CreateRevisesTheRateAndFillsTheItemSets()
	{
		DAGroup group = NewGroup(new OwnerForm(), Item("Cell1.Robot.Name", null), Item("Cell1.Robot.Speed", null));
		// Below the minimum: Math.Max(20, 100) on the server gives a revised rate of 100.
		group.UpdRateRequested = 20;
		DAItemValue def = Define(group, "Cell1.Robot.Speed")[0];
		Assert.Null(Create(group));
		Assert.True(group.IsCreated);
		Assert.Equal(BGServer.MinUpdateRate, group.UpdRateRevised);
		Assert.Equal(1, def.ClientHandle);
		Assert.NotEqual(0, def.ServerHandle);
		Assert.Equal(0, def.Error);
		group.Dispose();
	}

	[Fact]
	public void InitialValueReachesTheOwnerFormsHandlerOnItsThread()
	{
		OwnerForm form = new OwnerForm();
		DAGroup group = NewGroup(form, Item("Cell1.Robot.Speed", "OnValue"));
		Assert.Null(Create(group));
		WaitFor(delegate { return form.values.Count > 0; });
		DAItemValue value = (DAItemValue)form.values[0];
		Assert.Equal("Cell1.Robot.Speed", value.ItemID);
		Assert.Equal(250, value.Value);
		// The handler ran on the test thread, which created the form, and not on the thread-pool
		// thread that answered.
		Assert.Equal(Thread.CurrentThread.ManagedThreadId, form.handlerThread);
		group.Dispose();
	}

	[Fact]
	public void BoundControlPropertiesGetTheValueConverted()
	{
		Label text = new Label();
		ProgressBar number = new ProgressBar();
		number.Maximum = 1000;
		CheckBox flag = new CheckBox();
		NumericUpDown position = new NumericUpDown();
		position.Maximum = 1000;
		TextBox joints = new TextBox();
		Label tagged = new Label();
		DAOpcItem tagItem = Bind("Cell1.Robot.Speed", tagged, "");
		tagItem.VisualControl.AssignToTagProperty = true;
		// The one value 250 becomes the text "250", the number 250 and Checked true, and the
		// tagged label gets the DAItemValue itself; PositionX 412.5 becomes the decimal 412.5 and
		// the int array one line per element.
		DAGroup group = NewGroup(new OwnerForm(), Bind("Cell1.Robot.Speed", text, "Text"), Bind("Cell1.Robot.Speed", number, "Value"),
			Bind("Cell1.Robot.Speed", flag, "Checked"), Bind("Cell1.Robot.PositionX", position, "Value"), Bind("Cell1.Robot.JointPositions", joints, "Lines"), tagItem);
		Assert.Null(Create(group));
		// Only the tagged label is awaited; the other bindings are expected to be set by the time
		// it is.
		WaitFor(delegate { return tagged.Tag != null; });
		Assert.Equal("250", text.Text);
		Assert.Equal(250, number.Value);
		Assert.True(flag.Checked);
		Assert.Equal(412.5m, position.Value);
		Assert.Equal(new string[] { "0", "45", "90", "0", "30", "0" }, joints.Lines);
		Assert.Equal(250, ((DAItemValue)tagged.Tag).Value);
		group.Dispose();
	}

	[Fact]
	public void ItemsServedByNeitherReachDataChangedTogether()
	{
		// Neither item has a handler or a bound control, so both values come to DataChanged in one
		// array, in the order of Items.
		DAGroup group = NewGroup(new OwnerForm(), Item("Cell1.Robot.Programs", null), Item("Cell1.Robot.JointPositions", null));
		ArrayList events = new ArrayList();
		group.DataChanged += delegate(DAItemValue[] values) { events.Add(values); };
		Assert.Null(Create(group));
		WaitFor(delegate { return events.Count > 0; });
		DAItemValue[] first = (DAItemValue[])events[0];
		Assert.Equal(2, first.Length);
		Assert.Equal(new string[] { "Pick", "Place", "Home" }, first[0].Value);
		Assert.Equal("Cell1.Robot.JointPositions", first[1].ItemID);
		group.Dispose();
	}

	[Fact]
	public void ReadFillsInTheItemSetsDefinition()
	{
		DAGroup group = NewGroup(new OwnerForm(), Item("Cell1.Robot.Speed", null));
		DAItemValue def = Define(group, "Cell1.Robot.Speed")[0];
		Assert.Null(Create(group));
		// Read fills the definition object in place with value, quality, timestamp and their
		// Specified flags.
		Read(group, def);
		Assert.Equal(0, def.Error);
		Assert.Equal(250, def.Value);
		Assert.Equal("Good", def.Quality.ToString());
		Assert.True(def.QualitySpecified && def.TimestampSpecified);
		Assert.NotEqual(DateTime.MinValue, def.Timestamp);
		group.Dispose();
	}

	[Fact]
	public void WrittenValueComesBackAsDataChange()
	{
		OwnerForm form = new OwnerForm();
		DAGroup group = NewGroup(form, Item("Cell1.Robot.Name", "OnValue"));
		DAItemValue def = Define(group, "Cell1.Robot.Name")[0];
		Assert.Null(Create(group));
		def.Value = "Robot " + Guid.NewGuid();
		Write(group, def);
		Assert.Equal(0, def.Error);
		// The initial value may arrive first, so the test waits until the newest handler value
		// equals the written one.
		WaitFor(delegate { return form.values.Count > 0 && def.Value.Equals(((DAItemValue)form.values[form.values.Count - 1]).Value); });
		group.Dispose();
	}

	[Fact]
	public void RemovedGroupGetsNoMoreDataChangesAndCanBeCreatedAgain()
	{
		OwnerForm form = new OwnerForm();
		DAGroup removed = NewGroup(form, Item("Cell1.Robot.Name", "OnValue"));
		removed.Name = "removed";
		DAGroup writer = NewGroup(new OwnerForm(), Item("Cell1.Robot.Name", null));
		DAItemValue def = Define(writer, "Cell1.Robot.Name")[0];
		ArrayList seen = new ArrayList();
		writer.DataChanged += delegate(DAItemValue[] values) { seen.Add(values[0].Value); };
		Assert.Null(Create(removed));
		Assert.Null(Create(writer));
		WaitFor(delegate { return form.values.Count == 1; });
		bool done = false;
		removed.Remove(null, delegate { done = true; });
		WaitFor(delegate { return done; });
		Assert.False(removed.IsCreated);
		def.Value = "Robot " + Guid.NewGuid();
		Write(writer, def);
		// The writer's own group seeing the new value gives the change time to be sent; the
		// removed group's handler still holds only the first value.
		WaitFor(delegate { return seen.Contains(def.Value); });
		Assert.Single(form.values);
		// After Remove the same DAGroup can be created again, and its new server group sends the
		// current value as a fresh initial value.
		Assert.Null(Create(removed));
		WaitFor(delegate { return form.values.Count == 2; });
		removed.Dispose();
		writer.Dispose();
	}

	[Fact]
	public void KeepAliveSetBeforeCreateKeepsAGroupQuiet()
	{
		DAGroup group = NewGroup(new OwnerForm());
		ArrayList notes = Notes(group.DAServer);
		bool connected = false;
		group.DAServer.Connect(null, delegate { connected = true; });
		WaitFor(delegate { return connected; });
		group.UpdRateRequested = 250;
		// With these rates in the server group, its idle check sends an empty callback at the 500
		// ms tick, since 500 + 250 reaches 750, so callbacks arrive within the keep-alive and no
		// expiry is reported.
		group.KeepAliveRate = 750;
		Assert.Null(Create(group));
		Pump(2000);
		Assert.Empty(notes);
		group.Dispose();
	}

	/// <summary>A group whose server sends no callbacks, with a keep-alive set as the designer sets it.</summary>
	static DAGroup Silent(out ArrayList notes)
	{
		DAGroup group = NewGroup(new OwnerForm());
		// With callbacks off the server sends no data changes, so nothing arrives to satisfy the
		// keep-alive.
		group.AsyncCallbacksEnabled = false;
		// Asserts that false counts as differing from the default, so a designer would write it
		// into the form's code.
		Assert.True(TypeDescriptor.GetProperties(group)["AsyncCallbacksEnabled"].ShouldSerializeValue(group));
		// With 200 ms and no callbacks, the test expects an expiry notification within the
		// five-second wait.
		group.KeepAliveRate = 200;
		notes = Notes(group.DAServer);
		Assert.Null(Create(group));
		return group;
	}

	[Fact]
	public void KeepAliveExpiryIsReportedWithoutCallbacks()
	{
		ArrayList notes;
		DAGroup group = Silent(out notes);
		WaitFor(delegate { return notes.Count > 0; });
		Assert.Equal("KeepAlive expired", notes[0]);
		group.Dispose();
	}

	[Theory, InlineData(true), InlineData(false)]
	public void RemoveAndDisposeStopTheWatchdog(bool remove)
	{
		ArrayList notes;
		DAGroup group = Silent(out notes);
		WaitFor(delegate { return notes.Count > 0; });
		if (remove)
			group.Remove(null, null);
		else
			group.Dispose();
		// The first pause lets a notification already under way arrive; over the next 600 ms,
		// three keep-alive periods, no new one may come.
		Pump(100);
		int count = notes.Count;
		Pump(600);
		Assert.Equal(count, notes.Count);
		group.Dispose();
	}

	[Fact]
	public void CreateWithoutDAServerFailsToTheHandlerOrThrows()
	{
		DAGroup group = new DAGroup();
		BGException error = null;
		group.Create(null, delegate(BGException ex, object tag) { error = ex; });
		// Asserted right after the call without waiting, so the failure reaches the handler before
		// Create returns.
		Assert.Equal(HRESULTS.E_FAIL, error.HResult);
		// With no handler to take it, the failure is thrown; Assert.Throws requires exactly
		// Exception, not a subclass.
		Assert.Throws<Exception>(delegate { group.Create(null, null); });
	}

	[Fact]
	public void CreateOfACreatedGroupFails()
	{
		DAGroup group = NewGroup(new OwnerForm());
		Assert.Null(Create(group));
		Assert.Equal(262159, Create(group).HResult);
		group.Dispose();
	}

	[Fact]
	public void UnknownItemIsReportedOnceThenCompletionAndGroupStaysCreated()
	{
		DAGroup group = NewGroup(new OwnerForm(), Item("Cell1.Robot.Nothing", null), Item("Cell1.Robot.Speed", null));
		ArrayList results = ArrayList.Synchronized(new ArrayList());
		group.Create(null, delegate(BGException ex, object tag) { results.Add(ex); });
		WaitFor(delegate { return results.Contains(null); });
		// The completion runs twice: first with the unknown-item error for the one bad item, then
		// with null when creation has finished.
		Assert.Equal(2, results.Count);
		Assert.Equal(HRESULTS.OPC_E_UNKNOWNITEMID, ((BGException)results[0]).HResult);
		Assert.True(group.IsCreated);
		group.Dispose();
	}

	[Fact]
	public void UnknownServerNameFailsCreate()
	{
		DAGroup group = NewGroup(new OwnerForm());
		group.DAServer.ServerName = "No.Such.Server";
		// The server answers Connect for any other name with CO_E_CLASSSTRING, and Create passes
		// it on.
		Assert.Equal(HRESULTS.CO_E_CLASSSTRING, Create(group).HResult);
		Assert.False(group.IsCreated);
	}

	[Fact]
	public void UnknownServerHandleFailsItsEntryOfReadAndWrite()
	{
		DAGroup group = NewGroup(new OwnerForm());
		Assert.Null(Create(group));
		DAItemValue value = new DAItemValue();
		// No items were added, so handle 99 finds nothing on the server and its entry fails with
		// OPC_E_INVALIDHANDLE while Value stays as it was.
		value.ServerHandle = 99;
		value.Value = "old";
		Read(group, value);
		Assert.Equal(HRESULTS.OPC_E_INVALIDHANDLE, value.Error);
		Assert.Equal("old", value.Value);
		value.Error = 0;
		Write(group, value);
		Assert.Equal(HRESULTS.OPC_E_INVALIDHANDLE, value.Error);
		group.Dispose();
	}

	[Fact]
	public void HandlerExceptionIsReportedAndTheNextItemStillDelivered()
	{
		OwnerForm form = new OwnerForm();
		// Both items watch the same ID; the first handler throws, and the second must still get
		// the value.
		DAGroup group = NewGroup(form, Item("Cell1.Robot.Speed", "Throws"), Item("Cell1.Robot.Speed", "OnValue"));
		ArrayList notes = Notes(group.DAServer);
		Assert.Null(Create(group));
		WaitFor(delegate { return form.values.Count > 0; });
		Assert.StartsWith("Exception in daGroup DataChange handler", (string)Assert.Single(notes));
		group.Dispose();
	}
}
