using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using OPCDA.NET;
using OPCDA.NET.Controls;
using Xunit;

public class DAGroupTests
{
	/// <summary>An owner form with handler methods that DAOpcItem.HandlerName names.</summary>
	class OwnerForm : Form
	{
		public ArrayList values = ArrayList.Synchronized(new ArrayList());
		public int handlerThread;
		public OwnerForm() { CreateHandle(); }
		void OnValue(DAItemValue value) { handlerThread = Thread.CurrentThread.ManagedThreadId; values.Add(value); }
	}

	/// <summary>Pumps the test thread's messages until done() holds, for at most five seconds.</summary>
	static void WaitFor(Func<bool> done)
	{
		DateTime end = DateTime.Now.AddSeconds(5);
		while (!done() && DateTime.Now < end)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
		Assert.True(done());
	}

	static DAOpcItem Item(string name, string handler)
	{
		DAOpcItem item = new DAOpcItem();
		item.ItemName = name;
		item.HandlerName = handler;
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
		group.UpdRateRequested = 100;
		foreach (DAOpcItem item in items)
			group.Items.Add(item);
		return group;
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

	[Fact]
	public void InitialValueReachesTheOwnerFormsHandler()
	{
		OwnerForm form = new OwnerForm();
		DAGroup group = NewGroup(form, Item("Cell1.Robot.Speed", "OnValue"));
		Assert.Null(Create(group));
		WaitFor(delegate { return form.values.Count > 0; });
		DAItemValue value = (DAItemValue)form.values[0];
		Assert.Equal("Cell1.Robot.Speed", value.ItemID);
		Assert.Equal(250, value.Value);
		Assert.Equal(Thread.CurrentThread.ManagedThreadId, form.handlerThread);
		group.Dispose();
	}
}
