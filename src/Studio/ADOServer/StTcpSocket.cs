/*
 * Wraps one authenticated client stream. The constructor registers the object with StTcpServer and
 * starts an asynchronous read. Each completed read passes the bytes to the protocol, writes any
 * reply and starts the next read, so reads chain on callbacks one at a time. On zero bytes or an
 * exception, the object closes its stream and protocol and removes itself from the server list.
 * GetInfo gives a snapshot for listing and idle cleanup.
 */
using System;
using System.Net.Sockets;
using Studio.Gateway.Identity;
using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;
using System.IO;
using System.Diagnostics;
using StADOSvr;

namespace Studio.ADOServer
{
  public class StTcpSocket
  {
    private IStProtocol m_protocol;
    private DateTime m_TimeOpen;
    /// <summary>
    /// Updated on every completed read; DoGC compares it with the current time to find idle
    /// connections.
    /// </summary>
    private DateTime m_TimeLast;
    private readonly GuestIdentity m_identity;
    private Stream m_stream;
    private long m_ID;
    private String m_LocalEndPoint;
    private String m_RemoteEndPoint;
    private StTcpSocketStatus m_Status;
    public StTcpSocketStatus Status
    {
      get { return m_Status; }
    }
    #region Information
    public InfoTcpClient GetInfo()
    {
      InfoTcpClient it = new InfoTcpClient();
      it.ID = m_ID;
      it.DBConnection = m_protocol.DBConnection;
      it.Type = m_protocol.ConnectionType;
      it.TimeOpen = m_TimeOpen;
      it.TimeLast = m_TimeLast;
      it.LocalEndPoint = m_LocalEndPoint;
      it.RemoteEndPoint = m_RemoteEndPoint;
      it.Status = m_protocol.Status;
      it.guestID = m_identity;
      return it;
    }
    #endregion
    public long ID
    {
      get { return m_ID; }
    }

    #region Socket Communications
    public StTcpSocket(long ID, String localEndpoint, String remoteEndpoint, Stream connStream , GuestIdentity identity, IStProtocol protocol)
    {
      if (protocol == null)
        this.m_protocol = new StProtocol(ID);
      else
        this.m_protocol = protocol;

      // The identity may be null; the endpoints and stream may not.
      if (localEndpoint == null || remoteEndpoint == null || connStream == null)
        throw new ArgumentNullException();

      m_LocalEndPoint = localEndpoint;
      m_RemoteEndPoint = remoteEndpoint;
      m_stream = connStream;
      m_Status = StTcpSocketStatus.OK;
      m_ID = ID;
      m_TimeOpen = DateTime.Now;
      m_TimeLast = m_TimeOpen;
      m_identity = identity;
      Logger.Log(LogType.information, m_ID, 0, StResourceMgr.GetString("TCPServer.Accepting connection"));
      // Registered before the first read starts, so a read that completes at once finds the object
      // in the list when it removes itself.
      StTcpServer.AddSocket(this);
      m_stream.BeginRead(m_buffer, 0, m_buffer.Length, new AsyncCallback(PerformProtocolRead), this);
    }

    /// <summary>
    /// Close may run again here after an explicit close; the null checks make the repeat do
    /// nothing.
    /// </summary>
    ~StTcpSocket()
    {
      Close();
    }

    /// <summary>
    /// A failed stream close only records StreamClosingError; the stream is still disposed and the
    /// protocol destroyed.
    /// </summary>
    public void Close()
    {
      if (m_stream != null)
      {
        try
        {
          m_stream.Close();
        }
        catch (Exception)
        {
          m_Status = StTcpSocketStatus.StreamClosingError;
        }
        finally
        {
          ((IDisposable)m_stream).Dispose();
          m_stream = null;
        }
      }
      if (m_protocol != null)
      {
        m_protocol.Destroy();
        m_protocol = null;
      }
    }

    #endregion

    /// <summary>
    /// One buffer is reused by every read, which holds because a new read starts only after
    /// ProcessReceived has consumed the previous data.
    /// </summary>
    private byte[] m_buffer = new byte[4096];

    private void PerformProtocolRead(IAsyncResult ar)
    {
      try
      {
        if (!ar.IsCompleted)
          return;

        m_TimeLast = DateTime.Now;

        // EndRead returns 0 when the peer has closed its side.
        int received = m_stream.EndRead(ar);
        //Process query
        bool processed = m_protocol.ProcessReceived(m_buffer, received);

        // Send data to client
        if (processed)
        {
          // The reply is written synchronously on the callback thread, so the next read starts
          // only after it is fully sent.
          m_stream.Write(m_protocol.SendBuffer, 0, m_protocol.SendSize);
          m_protocol.Reset();
        }
        #region Send Trace Message
        try
        {
          if (StTracer.Enabled)
            StTracer.Trace(LogType.trace, m_ID, 0, "Request processed");
        }
        catch { }
        #endregion
        // Zero bytes ends the chain: no further read is issued and the connection is released.
        if (received > 0)
          m_stream.BeginRead(m_buffer, 0, m_buffer.Length, new AsyncCallback(PerformProtocolRead), this);
        else
        {
          #region Send Trace Message
          try
          {
            Logger.Log(LogType.information, m_ID, 0, StResourceMgr.GetString("Trace.Closing.Connection"));
          }
          catch { }
          #endregion
          m_Status = StTcpSocketStatus.ConnectionClosing;
          Close();
          StTcpServer.RemoveSocket(this);
        }
      }
      catch (IOException e)// Connection was closed
      {
        try
        {
          Logger.Log(LogType.error, m_ID, 0, StResourceMgr.GetString("Trace.Closing.Connection ") + " " + e.Message);
        }
        catch { }
        try
        {
          Close();
        }
        catch { }
        m_Status = StTcpSocketStatus.SocketError;
        StTcpServer.RemoveSocket(this);
      }
      catch (Exception e)
      {
        #region Send Trace Message
        try
        {
          Logger.Log(LogType.error, m_ID, 0, StResourceMgr.GetString("Trace.Exception.Prefix") + e.Message);
        }
        catch { }
        #endregion
        try
        {
          Close();
        }
        catch { }

        // A PacketProcessingException is recorded separately from any other failure.
        m_Status = (e is PacketProcessingException) ? StTcpSocketStatus.PacketProcessingError : StTcpSocketStatus.GenericError;
        StTcpServer.RemoveSocket(this);
      }
    }
  }
}
