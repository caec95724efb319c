/*
 * Reads integer settings from StADOSvr.ini in the application's base folder and turns two TcpIp
 * keys into flags, on for any nonzero value, with 0 as the default.
 */
using System;
using System.IO;
using StADOSvr.Miscellaneous;

namespace Studio.ADOServer.DB
{
  /// <summary>
  /// Settings read from StADOSvr.ini beside the executable.
  /// </summary>
  internal class StDBSettings
  {
    internal static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StADOSvr.ini");

    public static int GetInt(string section, string key, int defaultValue)
    {
      return IniFile.GetINIInt(FileName, section, key, defaultValue);
    }

    public static bool GetTcpIpSecureChannel()
    {
      return GetInt("TcpIp", "SecureChannel", 0) != 0;
    }

    public static bool GetAutoTrustCerts()
    {
      return GetInt("TcpIp", "AutoTrustCerts", 0) != 0;
    }
  }
}
