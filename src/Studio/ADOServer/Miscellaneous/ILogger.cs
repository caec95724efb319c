using System;

namespace Studio.ADOServer.Miscellaneous
{
  /// <summary>
  /// clientID is a socket ID, or 0 for server-wide messages.
  /// </summary>
  interface ILogger
  {
    /// <summary>
    /// Logs the string using the specified log type
    /// </summary>
    void Log(LogType type, long clientID, int connID, String message, String detail);
  }
}
