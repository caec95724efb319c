using System;
using System.Data.OleDb;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using StADO_Containers;
using Slog = Studio.ADOServer.Logging;
using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer.ADODataSet;
using Studio.Gateway.Identity;

namespace Studio.ADOServer
{
    public enum StTcpSocketStatus
    {
        OK,
        Unauthenticated,
        ConnectionManagementError,
        StreamClosingError,
        PacketProcessingError,
        ConnectionClosing,
        SocketError,
        GenericError
    }

    #region Helpers
    /// <summary>
    /// Single-argument delegate, used for the authentication callback that takes a stream.
    /// </summary>
    public delegate T2 Func<T1, T2>(T1 arg);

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
            // Same format as GetLocalEndPoint. SingleConnectionAuthorization keeps only the part
            // before the first ':'.
            if (client.RemoteEndPoint is IPEndPoint)
            {

                IPEndPoint endPoint = (IPEndPoint)(client.RemoteEndPoint);
                return endPoint.Address.ToString() + ":" + endPoint.Port.ToString();
            }
            return "";
        }
    }

	public interface IStProtocol
    {
        int DBConnection { get; }
        StProtocolStatus Status { get; }
        StConnectionType ConnectionType { get; }
        byte[] SendBuffer { get; }
        int SendSize { get; }

        void Destroy();
        bool ProcessReceived( byte[] buffer, int received);
        void Reset();
    }
	#endregion
}
