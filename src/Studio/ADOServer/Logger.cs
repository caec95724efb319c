using System;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
  /// <summary>
  /// Sends log messages to the log window and to the trace file. Options › Pause turns it off, and
  /// Pause starts checked. It is also the tracer of the database layer (StADOSvr.ADO.StDB).
  /// </summary>
  public class Logger : StADOSvr.Miscellaneous.Tracer
  {
    private static bool m_enabled = false;

    public static bool Enabled
    {
      set { m_enabled = value; }
      get { return m_enabled; }
    }

    public static void Log(LogType type, long clientID, int connID, String message)
    {
      Log(type, clientID, connID, message, "");
    }

    public static void Log(LogType type, long clientID, int connID, String message, String detail)
    {
      if (m_enabled == false)
        return;

      MainFrm.Log(type, clientID, connID, message, detail);
      StTracer.Trace(type, clientID, connID, message, detail);
    }

    public void Trace(string str)
    {
      Log(LogType.information, 0, 0, str);
    }
  }
}
