/*
 * Hosts the gateway as a hidden window that starts the TCP listener thread on load and shows the
 * server's trace text. Trace can be called from any thread; it queues messages in a shared list
 * under a monitor lock. A 500 ms timer on the UI thread drains that list into the text box. The
 * tray icon toggles the window, the Pause menu item gates tracing, and closing sets the listener's
 * end flag. The listening port is 3997 unless it is given as the second command-line argument.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.InteropServices;

namespace StADOSvr
{
	public class MainFrm : System.Windows.Forms.Form
	{
		private System.Threading.Thread listenerThread;
		private System.Windows.Forms.TextBox LogMessages;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuFile;
		private System.Windows.Forms.ContextMenu File;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.Timer TraceTimer;
		private System.Windows.Forms.MenuItem Save;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuPause;
		static MenuItem menuStaticPause;

		private NotifyIcon notifyIcon;

		[DllImport("coredll.dll", EntryPoint = "LoadIcon")]
		internal static extern IntPtr LoadIcon(IntPtr hInst, string IconName);

		[DllImport("coredll.dll", EntryPoint = "GetModuleHandle")]
        internal static extern IntPtr GetModuleHandle(string lpModuleName);

		public MainFrm()
		{
			frm = this;
			InitializeComponent();

			// Notify Icon
			notifyIcon = new NotifyIcon(this);
			notifyIcon.Click +=new EventHandler(notifyIcon_Click);						
		}		
		
		public static string CultureString(string str)
		{
			if (ResMan == null)
				return "";

			return "Test";
		}

		/// <summary>
		/// Messages are dropped until Load has set menuStaticPause, and while Pause is checked.
		/// </summary>
		public static void Trace(string str)		
		{
			if (messages == null)
				return;

			if ((menuStaticPause == null) || menuStaticPause.Checked)
				return;

			Monitor.Enter(messages);
			messages.Add(str);
			Monitor.Exit(messages);
		}

		/// <summary>
		/// Sets bNoAsk so MainFrm_Closing skips the confirmation dialog, then closes the form.
		/// </summary>
		public static void StopServer()
		{
			bNoAsk = true;			
			frm.Close();
		}

		static void Main(string[] args)
		{
			// The port comes from args[1], the second argument; with fewer than two arguments the
			// default 3997 stays.
			if (args.Length > 1)
				nPort = Convert.ToInt32(args[1]);
			Application.Run(new MainFrm());
		}

		static bool bNoAsk = false;

		static MainFrm			frm = null;
		static ArrayList		messages = new ArrayList();
		static int				nPort = 3997;		// default port...

		static ResourceManager	ResMan = new ResourceManager("StADOSrv.Strings.resx", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{			
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainFrm));
			this.LogMessages = new System.Windows.Forms.TextBox();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.Save = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuPause = new System.Windows.Forms.MenuItem();
			this.File = new System.Windows.Forms.ContextMenu();
			this.TraceTimer = new System.Windows.Forms.Timer();
			// 
			// LogMessages
			// 
			this.LogMessages.AcceptsReturn = true;
			this.LogMessages.Location = new System.Drawing.Point(8, 24);
			this.LogMessages.Multiline = true;
			this.LogMessages.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.LogMessages.Size = new System.Drawing.Size(224, 232);
			this.LogMessages.Text = "";
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.menuFile);
			this.mainMenu.MenuItems.Add(this.menuItem1);
			// 
			// menuFile
			// 
			this.menuFile.MenuItems.Add(this.Save);
			this.menuFile.MenuItems.Add(this.menuExit);
			this.menuFile.Text = "File";
			// 
			// Save
			// 
			this.Save.Text = "Save to CELog.txt";
			this.Save.Click += new System.EventHandler(this.menuSave_Click);
			// 
			// menuExit
			// 
			this.menuExit.Text = "Exit";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.MenuItems.Add(this.menuPause);
			this.menuItem1.Text = "Options";
			// 
			// menuPause
			// 
			this.menuPause.Text = "Pause";
			this.menuPause.Click += new System.EventHandler(this.menuPause_Click);
			// 
			// TraceTimer
			// 
			this.TraceTimer.Interval = 500;
			this.TraceTimer.Tick += new System.EventHandler(this.TraceTimer_Tick);
			// 
			// MainFrm
			// 
			this.Controls.Add(this.LogMessages);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu;
			this.Text = "Studio ADO Gateway CE";
			this.Resize += new System.EventHandler(this.MainFrm_Resize);			
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainFrm_Closing);		
			this.Load += new System.EventHandler(this.MainFrm_Load);
			this.Closed += new System.EventHandler(this.MainFrm_Closed);

		}
	
		private void MainFrm_Load(object sender, System.EventArgs e)
		{
			StTcpServer.port = nPort;
			listenerThread = new Thread(new ThreadStart(StTcpServer.ThreadProc));
			listenerThread.Start();
			ADO.StDB.SetTracer(new StServerTracer());

			TraceTimer.Enabled = true;

			IntPtr larger = LoadIcon(GetModuleHandle(null), "#32512");
			notifyIcon.Add(larger);			
			Hide();			// set hide at start

			// Hands the Pause item to the static Trace and checks it, so tracing starts paused
			// until the user unchecks Pause.
			menuStaticPause = menuPause;
			menuPause.Checked = true;
		}

		/// <summary>
		/// Cancelling the event keeps the form open; the tray icon is removed only when the close
		/// goes ahead.
		/// </summary>
		private void MainFrm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{			
			if (bNoAsk) {
				notifyIcon.Remove();
				return;
			}
			DialogResult result = MessageBox.Show("Are you sure that you want to exit from Studio ADO Gateway?","Confirmation",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2);
			if (result == DialogResult.No)
				e.Cancel = true;
			else
				notifyIcon.Remove();
		}

		private void MainFrm_Resize(object sender, System.EventArgs e)
		{			
			LogMessages.Width = Width - 20;
			LogMessages.Height = Height - 80;						
		}				
		
		private void menuAlwaysOnTop_Click(object sender, System.EventArgs e)
		{
		}

		private void menuExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Signals the listener through StTcpServer.end, then sleeps one second so the listen
		/// thread can finish.
		/// </summary>
		private void MainFrm_Closed(object sender, System.EventArgs e)
		{
			StTcpServer.end = true;

			// Must wait till the listen thread finish...
			Thread.Sleep(1000);
		}

		/// <summary>
		/// Holds the same lock as Trace while it appends each queued message and clears the list;
		/// the finally releases the lock even if a text update throws.
		/// </summary>
		private void TraceTimer_Tick(object sender, System.EventArgs e)
		{
			Monitor.Enter(messages);
			try {
				for (int i=0;i<messages.Count;i++) {					
					LogMessages.Text +=  messages[i].ToString() + "\r\n";
					// Keeps only the last 32767 characters, so a 32800-character text loses its
					// first 33.
					if (LogMessages.Text.Length > 32767) {
						LogMessages.Text = LogMessages.Text.Substring(LogMessages.Text.Length-32767,32767);
					}					
				}					
				messages.Clear();
			} finally {
				Monitor.Exit(messages);		//  ensure this...
			}
		}

	
		/// <summary>
		/// Each click toggles the window between hidden and shown in front.
		/// </summary>
		private void notifyIcon_Click(object sender, EventArgs e)
		{
			if (Visible) {
				Hide();
				SendToBack();
				return;
			}

			Show();
			BringToFront();
		}

		/// <summary>
		/// Appends the whole current log text to CELog.txt, creating the file if needed; failures
		/// are traced rather than shown.
		/// </summary>
		private void menuSave_Click(object sender, System.EventArgs e)
		{
			try {
				string str = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
				int pos = str.LastIndexOf('\\');
				str = str.Substring(0, pos+1);
				str += "CELog.txt";

				System.IO.StreamWriter w = System.IO.File.AppendText(str);
				w.Write(LogMessages.Text);
				w.Close();
			}
			catch (Exception ex) {
				ADO.StDB.Trace(ex.Message);
			}
		}

		private void menuPause_Click(object sender, System.EventArgs e)
		{
			menuPause.Checked = !menuPause.Checked;
		}
	}
}
