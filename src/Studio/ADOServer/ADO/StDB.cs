using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer.ADO
{
  /// <summary>
  /// Log calls of the database layer, handed on to the Logger.
  /// </summary>
  internal class StDB
  {
    public static void Log(LogType type, string message)
    {
      Logger.Log(type, 0, 0, message);
    }
  }
}
