namespace Studio.ADOServer.Miscellaneous
{
  /// <summary>
  /// LogType
  /// Defines the type of log message to use
  /// </summary>
  public enum LogType
  {
    /// <summary>
    /// Values rise with severity; trace sits below none, at -1.
    /// </summary>
    trace = -1,
    none = 0,
    debug = 5,
    information = 10,
    warning = 20,
    error = 30
  }

  public enum StConnectionType
  {
    Unknown = 0,
    StudioADO = 1,
    StDB = 2
  }
}
