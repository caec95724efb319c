/*
 * Runs a TCP server's listening loop. Each accepted client is authenticated over a network stream
 * and then wrapped in an StTcpSocket, which registers itself in a shared client list and reads on
 * its own. That list is guarded by locking the list object in every method that touches it,
 * including shutdown. ThreadProc runs until the static end flag is set; on exit it stops the
 * listener, closes and clears every registered socket and closes the trace file. DoGC, driven by
 * settings and rate-limited by time, drops idle closed connections and forces a garbage
 * collection.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.IO;
using System.Threading;
using System.Data;
using System.Net;
using Studio.Gateway;
using Studio.Gateway.Identity;
using Studio.Gateway.Authentication;
using Studio.ADOServer.DB;
using Studio.ADOServer.Miscellaneous;

namespace Studio.ADOServer
{
	internal class StTcpServer
	{
    /// <summary>
    /// Constructor
    /// </summary>
    protected StTcpServer()
		{			
		}
    #region Properties

    /// <summary>
    /// Must be set before ThreadProc starts; 0 lets the operating system choose a free port.
    /// </summary>
    internal static int port = 0;
    /// <summary>
    /// Read once when the type initializes; ThreadProc uses it to pick the authentication type
    /// requested for every client.
    /// </summary>
    internal static bool enableMtls = StDBSettings.GetTcpIpSecureChannel();
    /// <summary>
    /// Polled by both loops in ThreadProc; setting it true makes the listener stop within one 10 ms
    /// polling step.
    /// </summary>
    public static bool end = false;
    /// <summary>
    /// Incremented only in ThreadProc, so client IDs run 1, 2, 3 in accept order.
    /// </summary>
    private static int m_nextID = 1;

    #endregion
    
    #region Socket List

    /// <summary>
    /// Holds every live StTcpSocket; the list object is also the lock for every read or change of
    /// it.
    /// </summary>
    private static ArrayList clientList = new ArrayList();

    public static void AddSocket(StTcpSocket stsocket)
    {
      if (stsocket == null)
        return;
      // Null is ignored but duplicates are not checked, so a socket added twice would be listed
      // twice.
      lock (clientList)
      {
        clientList.Add(stsocket);
        try
        {
          // Trace failures are swallowed so they can't undo the registration.
          if (StTracer.Enabled)
            StTracer.Trace(LogType.trace, stsocket.ID, 0, "Socket Added");
        }
        catch { }
      }
    }

    public static void RemoveSocket(StTcpSocket stsocket)
    {
      if (stsocket == null)
        return;

      lock (clientList)
      {
        // The Contains check makes removal idempotent: a socket can be removed by its own read
        // failure and by DoGC, and only the first call closes it.
        if (clientList.Contains(stsocket))
        {
          clientList.Remove(stsocket);
          stsocket.Close();
          try
          {
            if (StTracer.Enabled)
              StTracer.Trace(LogType.trace, stsocket.ID, 0, "Socket Removed");
          }
          catch { }
        }
      }
    }
    #endregion

    #region Public Server Information
    internal static InfoTcpClient[] GetList()
    {
      lock (clientList)
      {
        // The array is sized and filled under the same lock, so its length always matches the
        // enumeration.
        InfoTcpClient[] list = new InfoTcpClient[clientList.Count];
        int i = 0;
        foreach (Object o in clientList)
        {
          StTcpSocket s = (StTcpSocket)o;
          list[i] = s.GetInfo();
          i++;
        }
        return list;
      }
    }

  	#endregion

    /// <summary>
    /// ThreadProc starts the indefinite loop listening for connections from clients.
    /// </summary>
    public static void ThreadProc()
    {
      TcpListener l = null;
      try
      {
        AuthenticationType authMechanism;
        // With the secure-channel setting off every client uses ByPass; otherwise the auto-trust
        // setting chooses between the two mTLS types.
        if (enableMtls == false)
          authMechanism = AuthenticationType.ByPass;
        else
        {
          if (StDBSettings.GetAutoTrustCerts())
            authMechanism = AuthenticationType.mTLSAutoTrust;
          else
            authMechanism = AuthenticationType.mTLS;
        }

        // Listens on all local interfaces.
        l = new TcpListener(IPAddress.Any, port);

        l.Start();
        // The outer loop resumes listening after an IO, authentication, authorization or
        // private-key exception; any other exception reaches the outermost catch and ends the
        // server.
        while (!end)
        {
          try
          {
            Logger.Log(LogType.information, 0, 0, StResourceMgr.GetString("TCPServer.Start Listening"));
            while (!end)
            {
              // Polling Pending with a 10 ms sleep, instead of blocking in AcceptSocket, lets the
              // loop notice end being set.
              Thread.Sleep(10);
              if (l.Pending())
              {
                // The ID is taken before accepting, so it is used up even when authentication then
                // fails.
                long Id = m_nextID++;
                // create a net socket connection and add keepalive
                Socket s = l.AcceptSocket();
                // Keepalive lets the operating system detect dead peers on idle connections.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
                s.Blocking = true;
                IAuthenticator authenticator;
                try
                {
                  IAuthenticatorFactory authFac = new AuthenticatorFactory(Id, authMechanism);
                  // The NetworkStream owns the socket, so closing the stream also closes the
                  // socket.
                  authenticator = authFac.MakeGWAuthenticator(new NetworkStream(s, true));
                  authenticator.Authenticate();
                }
                catch (PrivateKeyException e)
                {
                  s.Close();
                  throw e;
                }
                catch (AuthenticationFailedException e)
                {
                  s.Close();
                  throw e;
                }
                catch (Exception e)
                {
                  s.Close();
                  throw e;
                }
                // The identity is logged only when it has a UniqueID; the source address is logged
                // either way.
                if (authenticator.RemoteUserIdentity.UniqueID != null)
                  Logger.Log(LogType.information, 0, 0, StResourceMgr.GetString("Trace.Identity") + "Communication established. Identity: " + authenticator.RemoteUserIdentity.ToString() + ". IP source: " + ((IPEndPoint)s.RemoteEndPoint).Address.ToString());
                else
                  Logger.Log(LogType.information, 0, 0, StResourceMgr.GetString("Trace.Identity") + "Communication established. IP source: " + ((IPEndPoint)s.RemoteEndPoint).Address.ToString());

                // The instance isn't kept here: its constructor adds it to clientList and starts
                // its own asynchronous read. A null protocol makes it create a default StProtocol.
                new StTcpSocket(Id, StTcpSocketManager.GetLocalEndPoint(s), StTcpSocketManager.GetRemoteEndPoint(s), authenticator.GetStream() , authenticator.RemoteUserIdentity, null);

                #region DoGC
                // Runs after every accept, but DoGC rate-limits itself; its exceptions are logged
                // without stopping the listener.
                try
                {
                  DoGC();
                }
                catch (Exception e2)
                {
                  Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.GCException") + e2.Message);
                }
                #endregion
              }
            }
          }
          #region Exception Management
          catch (IOException e) //the connection lost
          {
            Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.SocketException") + e.Message);
          }
          catch (AuthenticationFailedException e)
          {
            Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.AuthenticationException")+e.Message);
          }
          catch (AuthorizationFailedException e)
          {
            Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.AuthorizationException")+e.Message);
          }
          catch (PrivateKeyException e)
          {
            Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.PrivateKeyException") + e.Message);
          }
          #endregion
        }
      }
      #region Exception Management
      catch (Exception e)
      {
        Logger.Log(LogType.error, 0, 0, StResourceMgr.GetString("Trace.Exception.Prefix")+e.Message);
      }
      #endregion
      finally
      {
        // The listener is stopped first so no new clients arrive while the registered sockets are
        // closed and the list is cleared.
        if (l != null)
          l.Stop();
        lock (clientList)
        {
          for (int i = 0; i < clientList.Count; i++)
          {
            StTcpSocket sockclient = (StTcpSocket)clientList[i];
            sockclient.Close();
          }
          clientList.Clear();
        }
        StTracer.End();
      }
    } // end of the ThreadProc method

    #region DoGC
    internal static void DoGC()
    {
      DoGC(false);
    }

    //The garbage collector does not always free all memory and
    //for busy servers with many connections it is necessary to
    //periodically perform a garbage collection to make sure 
    //memory is released
    private static int m_doGC      = -1;
    /// <summary>
    /// Minutes between cleanup passes; replaced from settings on the first DoGC call.
    /// </summary>
    private static int m_nGCFreq   = 5;
    /// <summary>
    /// Starts at type initialization, so the first unforced pass comes only after GCFreq minutes.
    /// </summary>
    private static DateTime m_LastGC = DateTime.Now;
    private static String m_sLockGC    = "";
    private static String m_sDoingGC   = "";
    internal static void DoGC(bool force)
    {    
      bool doIt =false;

      // -1 means the settings are not loaded yet; they are read once. A GC value of 0 disables the
      // pass and negatives become 0, while a GCFreq of 0 or less becomes 1.
      if (m_doGC < 0)
      {
        m_doGC    = StDBSettings.GetInt("Performance", "GC"     , 1);
        m_nGCFreq = StDBSettings.GetInt("Performance", "GCFreq" , 5);

        if (m_doGC < 0)
          m_doGC = 0;

        if (m_nGCFreq <= 0)
          m_nGCFreq = 1;
      }

      //Quit if we don't need to do GC
      if (m_doGC == 0)
        return;

      DateTime t = DateTime.Now;
      // For example, at 12:10 with GCFreq 5, p is 12:05 and a pass runs only if the last one
      // started before 12:05.
      DateTime p = t.AddMinutes(-m_nGCFreq);
      //See if we are the first thread to get here and start the GC

      lock(m_sLockGC)
      {
        // Checking and stamping m_LastGC under one lock lets only the first caller past the
        // interval run the pass.
        doIt = ((m_LastGC < p) || force);
        if (doIt == true)
          m_LastGC = DateTime.Now;
      }

      if (doIt == true)
      {
        lock (m_sDoingGC)
        {
          try
          {
            int removed = 0;
            ArrayList removeList = new ArrayList();
            // Candidates are gathered under the lock and removed afterwards, because RemoveSocket
            // changes clientList, which the foreach can't tolerate.
            lock (clientList)
            {
              InfoTcpClient ci;
              foreach (Object o in clientList)
              {
                try
                {
                  // GetInfo throws once Close has released a socket's protocol; the empty catch
                  // skips such entries.
                  StTcpSocket sockclient = (StTcpSocket)o;;
                  ci = sockclient.GetInfo();
                  // A socket qualifies when it is StudioADO, has had no read for over 15 minutes
                  // (last 11:50, now 12:06), holds no database connection and its protocol is
                  // Closed.
                  if ((ci.Type == StConnectionType.StudioADO) &&
                    (t > ci.TimeLast.AddMinutes(15)) &&
                    (ci.DBConnection <= 0) &&
                    (ci.Status == StProtocolStatus.Closed))
                  {
                    removeList.Add(sockclient);
                  }
                }
                catch {}
              }
            } //lock     
            foreach (Object o in removeList)
            {
              try
              {
                RemoveSocket((StTcpSocket)o);
                removed++;
              }
              #region Send Trace Message
              catch (Exception e1)
              {
                StTracer.Trace(LogType.information, 0, 0, "Removal of lost connection failed.", e1.Message);
              }
              #endregion
            }
            #region Send Trace Message
            if (removed > 0)
              StTracer.Trace(LogType.information, 0, 0, "Lost connections removed: " + removed, "");
            #endregion
            // Forced after every pass, whether or not anything was removed.
            GC.Collect(); //Let's try to release unused memory
            Logger.Log(LogType.information, 0, 0, "Memory released.");
          } //try
          #region Send Trace Message
          catch (Exception e2)
          {
            Logger.Log(LogType.information, 0, 0, "Memory release failed.", e2.Message);
          }
          #endregion
        } //lock
      } // end if (doIt == true)
    } //method
    #endregion
	}
}
