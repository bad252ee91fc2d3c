/*
 * On Load the group is created, connecting through daServer1, and on closing it is removed and
 * disposed. The create result, notifications, DataChanged values and Read and Write completions
 * all reach the list through Log. Write and Read act on the first item set's definition, whose
 * server handle Create fills in.
 */
using System;
using System.Windows.Forms;
using OPCDA.NET;
using OPCDA.NET.Controls;

namespace Example
{
	/// <summary>
	/// One form with a DAServer and a DAGroup on the stand-in server. The robot's speed comes in
	/// four ways: through the handler method OnSpeed, bound to lblSpeed.Text, bound to
	/// barSpeed.Value with the DAItemValue in barSpeed.Tag, and through DataChanged.
	/// </summary>
	public class MainForm : Form
	{
		private System.ComponentModel.IContainer components;
		private DAServer daServer1;
		private DAGroup daGroup1;
		private Label lblHandler;
		private Label lblSpeed;
		private ProgressBar barSpeed;
		private TextBox txtValue;
		private Button btnWrite;
		private Button btnRead;
		private ListBox lstLog;

		public MainForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.daServer1 = new DAServer();
			this.daGroup1 = new DAGroup(this.components);
			this.lblHandler = new Label();
			this.lblSpeed = new Label();
			this.barSpeed = new ProgressBar();
			this.txtValue = new TextBox();
			this.btnWrite = new Button();
			this.btnRead = new Button();
			this.lstLog = new ListBox();
			DAOpcItem daOpcItem1 = new DAOpcItem();
			DAOpcItem daOpcItem2 = new DAOpcItem();
			DAOpcItem daOpcItem3 = new DAOpcItem();
			DAOpcItem daOpcItem4 = new DAOpcItem();
			DAItemSet daItemSet1 = new DAItemSet();
			DAItemValue daItemValue1 = new DAItemValue();
			this.SuspendLayout();
			this.daServer1.ServerName = "Stub.OpcDaServer.1";
			this.daServer1.GeneralNotification += new DAGeneralNotification(this.daServer1_GeneralNotification);
			daOpcItem1.ItemName = "Cell1.Robot.Speed";
			daOpcItem1.HandlerName = "OnSpeed";
			daOpcItem2.ItemName = "Cell1.Robot.Speed";
			daOpcItem2.VisualControl.Instance = this.lblSpeed;
			daOpcItem2.VisualControl.PropertyName = "Text";
			daOpcItem3.ItemName = "Cell1.Robot.Speed";
			daOpcItem3.VisualControl.Instance = this.barSpeed;
			daOpcItem3.VisualControl.PropertyName = "Value";
			daOpcItem3.VisualControl.AssignToTagProperty = true;
			daOpcItem4.ItemName = "Cell1.Robot.Speed";
			daOpcItem4.Alias = "Speed";
			daItemValue1.ItemID = "Cell1.Robot.Speed";
			daItemSet1.Add(daItemValue1);
			this.daGroup1.DAServer = this.daServer1;
			this.daGroup1.OwnerForm = this;
			this.daGroup1.Items.Add(daOpcItem1);
			this.daGroup1.Items.Add(daOpcItem2);
			this.daGroup1.Items.Add(daOpcItem3);
			this.daGroup1.Items.Add(daOpcItem4);
			this.daGroup1.ItemDefinitionSets.Add(daItemSet1);
			this.daGroup1.DataChanged += new DADataChange(this.daGroup1_DataChanged);
			this.lblHandler.Location = new System.Drawing.Point(12, 12);
			this.lblHandler.Size = new System.Drawing.Size(220, 20);
			this.lblSpeed.Location = new System.Drawing.Point(240, 12);
			this.lblSpeed.Size = new System.Drawing.Size(100, 20);
			this.barSpeed.Location = new System.Drawing.Point(12, 40);
			this.barSpeed.Maximum = 1000;
			this.barSpeed.Size = new System.Drawing.Size(328, 20);
			this.txtValue.Location = new System.Drawing.Point(12, 70);
			this.txtValue.Size = new System.Drawing.Size(150, 20);
			this.txtValue.Text = "600";
			this.btnWrite.Location = new System.Drawing.Point(170, 68);
			this.btnWrite.Text = "Write";
			this.btnWrite.Click += new EventHandler(this.btnWrite_Click);
			this.btnRead.Location = new System.Drawing.Point(260, 68);
			this.btnRead.Text = "Read";
			this.btnRead.Click += new EventHandler(this.btnRead_Click);
			this.lstLog.Location = new System.Drawing.Point(12, 100);
			this.lstLog.Size = new System.Drawing.Size(500, 200);
			this.ClientSize = new System.Drawing.Size(524, 312);
			this.Controls.AddRange(new Control[] { this.lblHandler, this.lblSpeed, this.barSpeed, this.txtValue, this.btnWrite, this.btnRead, this.lstLog });
			this.Text = "DAGroup example";
			this.Load += new EventHandler(this.MainForm_Load);
			this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
			this.ResumeLayout(false);
		}

		/// <summary>Adds a line to the log from any thread.</summary>
		void Log(string text)
		{
			// BeginInvoke queues the update on the form's thread, as the callbacks that call Log
			// come from other threads; setting TopIndex scrolls to the newest line.
			BeginInvoke(new MethodInvoker(delegate { lstLog.Items.Add(text); lstLog.TopIndex = lstLog.Items.Count - 1; }));
		}

		void MainForm_Load(object sender, EventArgs e)
		{
			daGroup1.Create(null, new DaRequestCompleted(onCreated));
		}
		void onCreated(BGException ex, object tag)
		{
			Log(ex == null ? "Created, update rate " + daGroup1.UpdRateRevised + " ms" : "Create: " + ex.Message);
		}

		void OnSpeed(DAItemValue value)
		{
			// No BeginInvoke here: the group calls named handlers on the owner form's thread.
			lblHandler.Text = "OnSpeed: " + value.Value;
		}

		void daGroup1_DataChanged(DAItemValue[] values)
		{
			foreach (DAItemValue v in values)
				Log("DataChanged: " + v.Alias + " = " + v.Value);
		}

		void daServer1_GeneralNotification(string message, BGException ex, object tag)
		{
			Log("Notification: " + message);
		}

		void btnWrite_Click(object sender, EventArgs e)
		{
			DAItemValue v = new DAItemValue();
			v.ItemID = daGroup1.ItemDefinitionSets[0][0].ItemID;
			// Before Create completes this handle is still 0, and the server answers the write
			// with an invalid-handle error.
			v.ServerHandle = daGroup1.ItemDefinitionSets[0][0].ServerHandle;
			// The text is sent as a string and the server converts it to the item's own type, so
			// "600" becomes an int like the initial 250.
			v.Value = txtValue.Text;
			daGroup1.Write(new DAItemValue[] { v }, null, new DAWriteComplete(onWritten));
		}
		void onWritten(BGException ex, DAItemValue[] req, object tag)
		{
			foreach (DAItemValue v in req)
				Log("Write " + v.ItemID + ": error 0x" + v.Error.ToString("X"));
		}

		void btnRead_Click(object sender, EventArgs e)
		{
			DAItemSet set = daGroup1.ItemDefinitionSets[0];
			DAItemValue[] defs = new DAItemValue[set.Count];
			((System.Collections.ICollection)set).CopyTo(defs, 0);
			daGroup1.Read(defs, null, new DAReadComplete(onRead));
		}
		void onRead(BGException ex, DAItemValue[] req, object tag)
		{
			foreach (DAItemValue v in req)
				Log("Read " + v.ItemID + " = " + v.Value + " (" + v.Quality + ", " + v.Timestamp.ToString("T") + ", error 0x" + v.Error.ToString("X") + ")");
		}

		void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			daGroup1.Remove(null, null);
			daGroup1.Dispose();
		}

		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
