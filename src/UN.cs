/*
 * Implements ILogger by passing only the message text to the native UNTrace export, while
 * m_enabled is true. The log type, client and connection IDs, and detail are ignored. Logging
 * starts enabled and IsEnabled switches it.
 */
using System;
using System.Runtime.InteropServices;
using Studio.ADOServer;
using Studio.ADOServer.Miscellaneous;

internal class UN : ILogger
{
  private bool m_enabled = true;

  [DllImport("EvreNia.dll", EntryPoint = "UNTrace", CharSet = CharSet.Unicode)]
  static extern void MyTrace(String text);
  public void Log(Studio.ADOServer.Miscellaneous.LogType type, long clientID, int connID, string msg, string detail)
  {
    if (m_enabled == true)
      MyTrace(msg);
  }

  public bool IsEnabled
  {
    get
    {
      return m_enabled;
    }
    set
    {
      m_enabled = value;
    }
  }
}
