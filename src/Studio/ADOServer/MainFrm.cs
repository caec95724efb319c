/*
 * Runs a tray-hosted TCP database gateway on a port taken from the second command-line argument.
 * Main holds a named mutex per port, so only one instance runs for each port, and then runs the
 * form. On load, the form starts the listener thread, installs a tracer and starts a half-second
 * timer. It then hides itself behind a notify icon. Log can be called from any thread and queues
 * timestamped lines in a shared list under a monitor, and the timer drains that list into the text
 * box on the UI thread. Closing asks for confirmation unless StopServer has set the no-ask flag,
 * and then tells the listener to end.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Reflection;
using System.Threading;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
	/// <summary>
	/// Studio ADO Server 主對話盒.
	/// </summary>	
	public class MainFrm : System.Windows.Forms.Form
	{		
		private System.Windows.Forms.TextBox LogMessages;

		// CreateMutex
		private const int ERROR_ALREADY_EXISTS = 183;
		
		// WaitForSingleObject
		private const int WAIT_OBJECT_0 = 0;		
		
		/// <summary>
		/// Set only by StopServer, so a programmatic close skips the confirmation dialog in
		/// MainFrm_Closing.
		/// </summary>
		static private bool bNoAsk = false;
		
		private System.Threading.Thread listenerThread;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuFile;
		private System.Windows.Forms.ContextMenu File;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.Timer TraceTimer;
		private System.Windows.Forms.MenuItem Save;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuPause;
		private NotifyIcon notifyIcon;

		/// <summary>
		/// Set in the constructor, so StopServer works only after a form has been created.
		/// </summary>
		static private MainFrm frm = null;		
		/// <summary>
		/// Stays null until MainFrm_Load runs, and Log drops every message until then.
		/// </summary>
		static private System.Windows.Forms.MenuItem menuStaticPause = null;
		/// <summary>
		/// Shared by Log and TraceTimer_Tick and always locked through Monitor on this same object.
		/// </summary>
		static private ArrayList messages = new ArrayList();



		[DllImport("CoreDll.dll", EntryPoint = "CreateMutexW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CreateMutexW(IntPtr lpMutexAttributes, 
			bool bInitialOwner, 
			string lpName);

		[DllImport("CoreDll.dll")]
		public extern static bool ReleaseMutex(IntPtr hMutex);

		[DllImport("CoreDll.dll", CharSet=CharSet.Auto, SetLastError=true)]
		internal extern static int CloseHandle(IntPtr hObject);

		[DllImport("CoreDll.dll", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern int WaitForSingleObject (IntPtr hHandle, int dwMilliseconds);

		[DllImport("coredll.dll")]
		internal static extern IntPtr LoadIcon(IntPtr hInst, string IconName);
		[DllImport("coredll.dll")]
		internal static extern int GetLastError();
		[DllImport("coredll.dll")]
		internal static extern IntPtr GetModuleHandle(string lpModuleName);
		[DllImport("coredll.dll")]
		internal static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);


		/// <summary>
		/// 初始化 MainFrm 類別新的實例
		/// </summary>
		public MainFrm()
		{
			frm = this;

			//
			// Windows 表單設計工具需要此項呼叫.
			//
			InitializeComponent();			

			notifyIcon = new NotifyIcon(this);
			notifyIcon.Click += new System.EventHandler(notifyIcon_Click);
		}

		/// <summary>
		/// Trace function
		/// </summary>
		static public void Log(Studio.ADOServer.Miscellaneous.LogType type, long clientID, int connID, string message, string detail)
		{
			// Messages are kept only after Load, while Pause is unchecked and when the type ranks
			// above debug. Load checks Pause, so nothing is queued until the user clears it.
			if (messages != null && menuStaticPause != null && !menuStaticPause.Checked && type > Studio.ADOServer.Miscellaneous.LogType.debug)
			{
				Monitor.Enter(messages);
				DateTime dtNow = DateTime.Now;
				// Fields but the millisecond are not zero-padded, so 9:05:03.007 reads as
				// "9:5:3.007".
				string sDateTimeNow = "[" 
					+ dtNow.Year 
					+ "-" + dtNow.Month 
					+ "-" + dtNow.Day 
					+ " " + dtNow.Hour 
					+ ":" + dtNow.Minute
					+ ":" + dtNow.Second
					+ "." + dtNow.Millisecond.ToString("000")
					+ "]";

				// Add message
				messages.Add(sDateTimeNow + " " + message);

				Monitor.Exit(messages);
			}
		}

		/// <summary>
		/// 停止伺服器放行器
		/// </summary>
		static public void StopServer()
		{
			bNoAsk = true;
			frm.Close();
		}

		/// <summary>
		/// 清除任何使用中的資源.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		#region Windows 表單設計工具產生的程式碼
		/// <summary>
		/// 此為設計工具支援所需的方法 - 請勿使用程式編輯器
		/// 修改這個方法的內容.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof (Studio.ADOServer.MainFrm));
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
            this.LogMessages.Enabled = ((bool) (resources.GetObject("LogMessages.Enabled")));
            this.LogMessages.Font = ((System.Drawing.Font) (resources.GetObject("LogMessages.Font")));
            this.LogMessages.Location = ((System.Drawing.Point) (resources.GetObject("LogMessages.Location")));
            this.LogMessages.MaxLength = ((int) (resources.GetObject("LogMessages.MaxLength")));
            this.LogMessages.Multiline = ((bool) (resources.GetObject("LogMessages.Multiline")));
            this.LogMessages.PasswordChar = ((char) (resources.GetObject("LogMessages.PasswordChar")));
            this.LogMessages.ScrollBars = ((System.Windows.Forms.ScrollBars) (resources.GetObject("LogMessages.ScrollBars")));
            this.LogMessages.Size = ((System.Drawing.Size) (resources.GetObject("LogMessages.Size")));
            this.LogMessages.Text = resources.GetString("LogMessages.Text");
            this.LogMessages.TextAlign = ((System.Windows.Forms.HorizontalAlignment) (resources.GetObject("LogMessages.TextAlign")));
            this.LogMessages.Visible = ((bool) (resources.GetObject("LogMessages.Visible")));
            this.LogMessages.WordWrap = ((bool) (resources.GetObject("LogMessages.WordWrap")));
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuFile);
            this.mainMenu.MenuItems.Add(this.menuItem1);
            // 
            // menuFile
            // 
            this.menuFile.Enabled = ((bool) (resources.GetObject("menuFile.Enabled")));
            this.menuFile.MenuItems.Add(this.Save);
            this.menuFile.MenuItems.Add(this.menuExit);
            this.menuFile.Text = resources.GetString("menuFile.Text");
            // 
            // Save
            // 
            this.Save.Enabled = ((bool) (resources.GetObject("Save.Enabled")));
            this.Save.Text = resources.GetString("Save.Text");
            this.Save.Click += new System.EventHandler(this.menuSave_Click);
            // 
            // menuExit
            // 
            this.menuExit.Enabled = ((bool) (resources.GetObject("menuExit.Enabled")));
            this.menuExit.Text = resources.GetString("menuExit.Text");
            this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Enabled = ((bool) (resources.GetObject("menuItem1.Enabled")));
            this.menuItem1.MenuItems.Add(this.menuPause);
            this.menuItem1.Text = resources.GetString("menuItem1.Text");
            // 
            // menuPause
            // 
            this.menuPause.Enabled = ((bool) (resources.GetObject("menuPause.Enabled")));
            this.menuPause.Text = resources.GetString("menuPause.Text");
            this.menuPause.Click += new System.EventHandler(this.menuPause_Click);
            // 
            // TraceTimer
            // 
            this.TraceTimer.Interval = 500;
            this.TraceTimer.Tick += new System.EventHandler(this.TraceTimer_Tick);
            // 
            // MainFrm
            // 
            this.ClientSize = ((System.Drawing.Size) (resources.GetObject("$this.ClientSize")));
            this.Controls.Add(this.LogMessages);
            this.Enabled = ((bool) (resources.GetObject("$this.Enabled")));
            this.Font = ((System.Drawing.Font) (resources.GetObject("$this.Font")));
            this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
            this.Location = ((System.Drawing.Point) (resources.GetObject("$this.Location")));
            this.Menu = this.mainMenu;
            this.Text = resources.GetString("$this.Text");
            this.Visible = ((bool) (resources.GetObject("$this.Visible")));
            this.Resize += new System.EventHandler(this.MainFrm_Resize);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MainFrm_Closing);
            this.Load += new System.EventHandler(this.MainFrm_Load);
            this.Closed += new System.EventHandler(this.MainFrm_Closed);

        }
		#endregion

		/// <summary>
		/// Default port, replaced only by args[1], so args[0] is ignored.
		/// </summary>
		static private int nPort = 3997;

		#region Mutex required to ensure one instance of the application
		/// <summary>
		/// 應用程式的主要進入點.
		/// </summary>
		static void Main(string[] args) 
		{
			// Needs at least two arguments, and Convert.ToInt32 throws on a non-numeric port.
			if (args.Length > 1)
				nPort = Convert.ToInt32(args[1]);

			IntPtr hSingleInstanceMutex = new IntPtr(0);  
			// The port is part of the mutex name, so gateways on different ports can run side by
			// side.
			hSingleInstanceMutex = CreateMutexW(IntPtr.Zero,
				true,                                          // true if this thread
				string.Format("StADOSvr Gateway Mutex {0}", nPort));

			// A zero handle means the mutex could not be created. A wait that times out after 1000
			// ms, because another instance on this port holds the mutex, also ends Main without
			// showing a window.
			if (hSingleInstanceMutex == IntPtr.Zero)
				return;

			// wait to gain ownership of the single instance mutex
			if (WaitForSingleObject(hSingleInstanceMutex, 1000) != WAIT_OBJECT_0)              // 타임아웃
				return;

			// start systray
			Application.Run(new MainFrm());          // run main window

			// Runs only after Application.Run returns, that is, once the form has closed.
			ReleaseMutex(hSingleInstanceMutex);
			CloseHandle(hSingleInstanceMutex);
		}
		#endregion

		#region System menus processing
		/// <summary>
		/// Processing done when initial form is loded.
		/// </summary>
		private void MainFrm_Load(object sender, System.EventArgs e)
		{
			// The port must be set before the listener thread starts.
			StTcpServer.port = nPort;					// TCP/IP 포트 전달
			
			this.Text = string.Format("{0} ({1})", this.Text, nPort);	// Display TCP/IP port

			listenerThread = new System.Threading.Thread(new System.Threading.ThreadStart(StTcpServer.ThreadProc));
			listenerThread.Start();
			StADOSvr.ADO.StDB.SetTracer(new Logger());
			TraceTimer.Enabled = true;
			IntPtr hIcon = LoadImage(GetModuleHandle(null), "#" + 32512, 1, 16, 16, 0);
			notifyIcon.Add(hIcon);
			// Hidden once shown: Application.Run makes the form visible after Load.
			this.BeginInvoke(new MethodInvoker(this.Hide));

			// Publishing the menu item lets the static Log read the pause state.
			menuStaticPause = menuPause;
			menuPause.Checked = true;
		}

		/// <summary>
		/// 設定使用者是否完全關閉應用程式.
		/// </summary>
		private void MainFrm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{

			// User close program with hiding program on task bar & tray icon
			if (bNoAsk == true)
			{				
				notifyIcon.Remove();
				return;
			}
			
			// Close program after asking
			DialogResult result = MessageBox.Show("Are you sure that you want to exit from Studio ADO Gateway?"
				, "Confirmation"
				, MessageBoxButtons.YesNo
				, MessageBoxIcon.Question
				, MessageBoxDefaultButton.Button2);
			// No is the default button, so pressing Enter keeps the server running.
			if (result == DialogResult.No)
			{
				e.Cancel = true;
			}
			else
			{
				notifyIcon.Remove();
			}
			
		}		

		/// <summary>
		/// 設定當伺服器執行時若重新改變控制項大小時的處理流程.
		/// </summary>
		private void MainFrm_Resize(object sender, System.EventArgs e)
		{
			// Keeps the log box 20 pixels narrower and 80 pixels shorter than the form.
			LogMessages.Width = this.Width - 20;
			LogMessages.Height = this.Height - 80;
		}		
		
		private void menuAlwaysOnTop_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// 傳送結束程式的訊息
		/// </summary>
		private void menuExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// 結束伺服器 
		/// </summary>
		private void MainFrm_Closed(object sender, System.EventArgs e)
		{
			// Sets the flag the listener checks, then blocks the UI thread for one second before
			// closing finishes.
			StTcpServer.end = true;			
			
			System.Threading.Thread.Sleep(1000);
		}
		#endregion System menus processing

		#region Trace window processing
		/// <summary>
		/// Fires every 500 ms on the UI thread.
		/// </summary>
		private void TraceTimer_Tick(object sender, System.EventArgs e)
		{
			Monitor.Enter(messages);

			try
			{
				// Draw message to LogMessages control
				for (int i = 0; i < (int) messages.Count; i++)
				{
					LogMessages.Text += messages[i].ToString() + "\r\n";
					
					// Trims to the last 32767 characters after each append. For example, 32790
					// characters lose their first 23.
					if (LogMessages.Text.Length > 32767) 
					{
						LogMessages.Text = LogMessages.Text.Substring(LogMessages.Text.Length - 32767, 32767);
					}
				}

				// The list is cleared while the lock is still held, so no line queued between
				// drawing and clearing is lost.
				messages.Clear();
			}
			finally 
			{	
				Monitor.Exit(messages);
			}
		}		
		#endregion Trace window processing
		
		#region "Notify icon processing"
		/// <summary>
		/// Show/hide from notify icon click
		/// </summary>
		private void notifyIcon_Click(object sender, System.EventArgs e)
		{
			// Each click toggles visibility and moves the form to the back or to the front.
			if (this.Visible)
			{
				this.Hide();
				this.SendToBack();
			}
			else
			{				
				this.Show();
				this.BringToFront();
			}
		}

		private void menuSave_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The text up to the last backslash of the assembly's directory is kept, so
				// "\Program Files\App" yields "\Program Files\CELog.txt". With no backslash, n is
				// -1 and the result is the bare "CELog.txt".
				string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
				int n = path.LastIndexOf('\\');
				
				path = path.Substring(0, n + 1);
				path += "CELog.txt";

				// AppendText creates the file if it is missing, so each save adds the whole
				// current text to the end.
				StreamWriter fout = System.IO.File.AppendText(path);
				fout.Write(LogMessages.Text);
				fout.Close();
			}
			catch (Exception e1)
			{
				// Failures are logged and not rethrown, so a failed save leaves the form running.
				Studio.ADOServer.ADO.StDB.Log(LogType.error, e1.Message);
			}
		}
		#endregion "Notify icon processing"

		private void menuPause_Click(object sender, System.EventArgs e)
		{
			// The menu check and Logger.Enabled move together, and Logger is enabled only while
			// Pause is unchecked.
			menuPause.Checked = !menuPause.Checked;
            Logger.Enabled = !menuPause.Checked;
		}

	}
}
