namespace Studio.ADOServer
{
  public interface IStProtocol
  {
    int DBConnection { get; }
    Studio.ADOServer.Miscellaneous.StConnectionType ConnectionType { get; }
    StProtocolStatus Status { get; }
    byte[] SendBuffer { get; }
    int SendSize { get; }

    void Destroy();
    bool ProcessReceived(byte[] buffer, int received);
    void Reset();
  }

  public enum StTcpSocketStatus
  {
    OK = 0,
    Unauthenticated         = 0x01,
    ConnectionManagementError = 0x02,
    StreamClosingError      = 0x03,
    PacketProcessingError   = 0x04,
    ConnectionClosing       = 0x05,
    SocketError             = 0x06,
    GenericError            = 0x07
  };

  public enum StProtocolStatus
  {
    Created = 0,
    HasVersion = 1,
    Open = 2,
    HasQuery = 3,
    ClosedQuery = 4,
    ToClose = 5,
    Closed = 6
  }
}
