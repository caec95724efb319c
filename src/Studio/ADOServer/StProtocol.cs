/*
 * Defines the contract between a client socket and its protocol handler, the status codes both
 * report, an exception for bad packets, and helpers that format socket endpoints. StTcpSocket
 * passes each chunk it reads to ProcessReceived. When that returns true, it writes the first
 * SendSize bytes of SendBuffer back to the client and calls Reset. It calls Destroy when closing.
 */
using System;
using System.Net;
using System.Net.Sockets;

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
    /// <summary>
    /// received is the byte count of the last read and can be 0 once the peer has closed.
    /// </summary>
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

  /// <summary>
  /// DoGC counts Closed, together with idleness and no database connection, as grounds for removal.
  /// </summary>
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

  #region Helpers
    [Serializable()]
	public class PacketProcessingException : Exception
	{
		public PacketProcessingException ()
			: base ()
		{

		}
		public PacketProcessingException (string message)
			: base (message)
		{

		}
	}

    public static class StTcpSocketManager
    {

        public static string GetLocalEndPoint(Socket client)
        {
            if (client.LocalEndPoint is IPEndPoint)
            {
                IPEndPoint endPoint = (IPEndPoint)(client.LocalEndPoint);
                return endPoint.Address.ToString() + ":" + endPoint.Port.ToString();
            }
            return "";
        }

        /// <summary>
        /// Returns the remote TCP/IP endpoint as "address:port".
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public static string GetRemoteEndPoint(Socket client)
        {
            if (client.RemoteEndPoint is IPEndPoint)
            {

                IPEndPoint endPoint = (IPEndPoint)(client.RemoteEndPoint);
                return endPoint.Address.ToString() + ":" + endPoint.Port.ToString();
            }
            return "";
        }
    }

	#endregion
}
