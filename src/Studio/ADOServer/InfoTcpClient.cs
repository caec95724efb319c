using System;
using Studio.Gateway.Identity;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
  /// <summary>
  /// What the server knows of one client connection, as StTcpSocket.GetInfo fills it.
  /// </summary>
  public class InfoTcpClient
  {
    public long ID;
    public int DBConnection;
    public StConnectionType Type;
    public DateTime TimeOpen;
    public DateTime TimeLast;
    public String LocalEndPoint;
    public String RemoteEndPoint;
    public StProtocolStatus Status;
    public GuestIdentity guestID;
  }
}
