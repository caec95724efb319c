/*
 * Runs the program's own private Main on a thread of the test process through reflection, with a
 * free port as its argument. It waits until the port accepts connections, the main window has a
 * handle and Pause is checked. Menu clicks and control reads are marshalled to the window thread
 * with Invoke. The tests check the title, tray toggling, pausing and filtering of the log, saving
 * to CELog.txt in the current directory, the exit question, and the stop by CLOSE_SERVER. Second
 * instances are started as separate mono processes. Dispose stops the server if Main still runs,
 * then waits for the thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Studio.ADOServer.Miscellaneous;
using Xunit;

namespace Studio.ADOServer.Tests
{
  /// <summary>The program started as its Main starts it, on a thread of this process (under Xvfb).</summary>
  public sealed class RunningProgram : IDisposable
  {
    public readonly int Port = ServerFixture.FreePort();
    public readonly Thread Main;
    public readonly MainFrm Form;

    public RunningProgram()
    {
      // StTcpServer.end is static and the exit test leaves it true, so each run resets it before
      // Main starts.
      StTcpServer.end = false;
      // A stop by StopServer leaves the exit question off for the rest of the process.
      typeof(MainFrm).GetField("bNoAsk", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
      MethodInfo main = typeof(MainFrm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
      Main = new Thread(() => main.Invoke(null, new object[] { new[] { "StADOSvr", Port.ToString() } }));
      Main.Start();
      ServerFixture.WaitForPort(Port);
      // Invoke needs a window handle, so this waits both for the MainFrm to be open and for its
      // handle to exist.
      while ((Form = Application.OpenForms.OfType<MainFrm>().FirstOrDefault()) == null || !Form.IsHandleCreated)
        Thread.Sleep(50);
      // The window's Load ends by checking Pause.
      while (!Menu(1, 0).Checked)
        Thread.Sleep(50);
    }

    /// <summary>
    /// The first index picks the top-level menu and the second its entry. In these tests (1, 0) is
    /// Pause, (0, 0) Save and (0, 1) Exit.
    /// </summary>
    public MenuItem Menu(int menu, int item)
    {
      return Form.Menu.MenuItems[menu].MenuItems[item];
    }

    public T OnWindow<T>(Func<T> call)
    {
      // Invoke runs the call on the window's thread and blocks until it returns, so controls are
      // only touched on their own thread.
      return (T)Form.Invoke(call);
    }

    public void Click(int menu, int item)
    {
      Form.Invoke(new MethodInvoker(Menu(menu, item).PerformClick));
    }

    public string LogText()
    {
      // Waits 1.2 seconds before reading the text of the window's first control, giving lines
      // logged just before time to appear.
      Thread.Sleep(1200);
      return OnWindow(() => Form.Controls[0].Text);
    }

    /// <summary>Answers the exit question, once it shows.</summary>
    public void Answer(DialogResult result)
    {
      Form question;
      // Polls every 50 ms for at most 200 tries, about ten seconds, for an open form titled
      // "Confirmation".
      for (int i = 0; (question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Confirmation")) == null; i++)
      {
        Assert.True(i < 200, "The exit question did not show");
        Thread.Sleep(50);
      }
      // Setting DialogResult on a modal form closes it and hands that result back to the
      // ShowDialog call waiting on it.
      question.Invoke(new MethodInvoker(() => question.DialogResult = result));
    }

    public void Dispose()
    {
      if (Main.IsAlive)
        Form.BeginInvoke(new MethodInvoker(MainFrm.StopServer));
      Assert.True(Main.Join(20000));
      Logger.Enabled = false;
    }
  }

  public class WindowTests
  {
    [Fact]
    public void Start_shows_the_port_and_a_second_start_on_that_port_ends_at_once()
    {
      using (RunningProgram program = new RunningProgram())
      {
        Assert.EndsWith("(" + program.Port + ")", program.OnWindow(() => program.Form.Text));
        Assert.False(program.OnWindow(() => program.Form.Visible));

        // Starting again on a port that is already in use is expected to end within five seconds.
        using (Process second = Start(program.Port))
          Assert.True(second.WaitForExit(5000));

        int otherPort = ServerFixture.FreePort();
        using (Process other = Start(otherPort))
        {
          ServerFixture.WaitForPort(otherPort);
          // A start on a different free port keeps running, so it has to be killed here.
          Assert.False(other.HasExited);
          other.Kill();
        }
      }
    }

    private static Process Start(int port)
    {
      ProcessStartInfo info = new ProcessStartInfo("mono", "StADOSvr.exe StADOSvr " + port);
      info.UseShellExecute = false;
      // StADOSvr.exe is looked for in the test output folder.
      info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
      return Process.Start(info);
    }

    [Fact]
    public void A_click_on_the_tray_icon_shows_and_hides_the_window()
    {
      using (RunningProgram program = new RunningProgram())
      {
        // A NotifyIcon has no public way to raise a click, so the private notifyIcon field, its
        // m_icon and OnClick are reached by reflection.
        object tray = typeof(MainFrm).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program.Form);
        object icon = tray.GetType().GetField("m_icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        MethodInfo onClick = icon.GetType().GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);

        program.OnWindow(() => onClick.Invoke(icon, new object[] { EventArgs.Empty }));
        Assert.True(program.OnWindow(() => program.Form.Visible));
        program.OnWindow(() => onClick.Invoke(icon, new object[] { EventArgs.Empty }));
        Assert.False(program.OnWindow(() => program.Form.Visible));
      }
    }

    [Fact]
    public void Pause_starts_checked_and_once_unchecked_the_log_shows_timed_lines()
    {
      using (RunningProgram program = new RunningProgram())
      {
        Assert.True(program.Menu(1, 0).Checked);
        MainFrm.Log(LogType.error, 0, 0, "while paused", "");
        // While Pause is checked, logged lines do not reach the window, and they do not appear
        // later either.
        Assert.Equal("", program.LogText());

        program.Click(1, 0);
        MainFrm.Log(LogType.debug, 0, 0, "debug line", "");
        using (GatewayClient client = new GatewayClient(program.Port))
          client.Expect(Cmd.VERSION, b => b.AddValue(1));

        string log = program.LogText();
        Assert.False(program.Menu(1, 0).Checked);
        // Every shown line begins with a bracketed year-month-day hour:minute:second.milliseconds
        // stamp. Debug lines stay hidden even after unpausing.
        Assert.Matches(new Regex(@"^\[\d{4}-\d{1,2}-\d{1,2} \d{1,2}:\d{1,2}:\d{1,2}\.\d{1,3}\] .*Communication established", RegexOptions.Multiline), log);
        Assert.Contains("] Identity: Communication established", log);
        Assert.DoesNotContain("while paused", log);
        Assert.DoesNotContain("debug line", log);
      }
    }

    [Fact]
    public void Save_appends_the_log_to_CELog()
    {
      string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      string current = Environment.CurrentDirectory;
      Directory.CreateDirectory(folder);
      Environment.CurrentDirectory = folder;
      try
      {
        using (RunningProgram program = new RunningProgram())
        {
          program.Click(1, 0);
          MainFrm.Log(LogType.information, 0, 0, "saved line", "");
          string log = program.LogText();
          // Two saves append the same text twice, so the file holds the log followed by itself.
          // CELog.txt lands in the current directory, which this test points at a new temporary
          // folder.
          program.Click(0, 0);
          program.Click(0, 0);
          // Called only for its delay, so both saves finish before the file is read.
          program.LogText();
          Assert.Contains("saved line", log);
          Assert.Equal(log + log, File.ReadAllText(Path.Combine(folder, "CELog.txt")));
        }
      }
      finally
      {
        Environment.CurrentDirectory = current;
        Directory.Delete(folder, true);
      }
    }

    [Fact]
    public void Exit_asks_and_only_yes_stops_the_server()
    {
      using (RunningProgram program = new RunningProgram())
      {
        // BeginInvoke is needed because the exit question is modal. A blocking Invoke would wait
        // until the question is answered.
        program.Form.BeginInvoke(new MethodInvoker(program.Menu(0, 1).PerformClick));
        program.Answer(DialogResult.No);
        // Answering No leaves Main running, so Join times out after 1.5 seconds and returns false.
        Assert.False(program.Main.Join(1500));

        program.Form.BeginInvoke(new MethodInvoker(program.Menu(0, 1).PerformClick));
        program.Answer(DialogResult.Yes);
        Assert.True(program.Main.Join(10000));
        Assert.True(StTcpServer.end);
      }
    }

    [Fact]
    public void Close_server_ends_the_program_without_asking()
    {
      using (RunningProgram program = new RunningProgram())
      using (GatewayClient client = new GatewayClient(program.Port))
      {
        // CLOSE_SERVER is sent with no body and no answer is awaited. Main ends without showing
        // the exit question.
        client.Send(Cmd.CLOSE_SERVER, null);
        Assert.True(program.Main.Join(10000));
      }
    }
  }
}
