/*
 * Runs a polling TCP accept loop meant to be used as a thread procedure. It listens on the static
 * port on all interfaces, wraps each accepted socket in a StTcpSocket and stores it in a shared
 * list guarded by a lock. Setting end stops the loop, after which the listener stops and every
 * listed client is closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading; 
using System.Collections;
using System.Windows.Forms;



namespace StADOSvr
{
	class StTcpServer
	{		
		protected StTcpServer()
		{		
		}
	
		public static void AddSocket( StTcpSocket stsocket)
		{
            Monitor.Enter( clientList );
			try
			{
				clientList.Add( stsocket );
			}
			finally
			{
                Monitor.Exit( clientList );
			}
		}

        public static void RemoveSocket(StTcpSocket stsocket)
        {
            Monitor.Enter(clientList);
			try
			{
				// The socket is closed while the list lock is held, before it is removed.
				stsocket.Close();
                clientList.Remove(stsocket);
            }
            finally
            {
                Monitor.Exit(clientList);
            }
        }

		public static void ThreadProc()
		{		
			TcpListener listener = null;
			try 
			{
				listener = new TcpListener(IPAddress.Any , port);
				listener.Start();
			
				while ( !end ) // end thread
				{
					try
					{
						MainFrm.Trace( "Start Listening" );
                        
						while ( !end ) // receive client connections
						{
							// Pending is polled every 10 ms so the end flag is checked without
							// blocking in AcceptSocket.
							Thread.Sleep( 10 );

							if (listener.Pending())
							{						                                    
								Socket socket = listener.AcceptSocket();							
								MainFrm.Trace( "Accepting connection" );		
								StTcpSocket stsocket = new StTcpSocket( socket );
								AddSocket( stsocket );
							}
						}
					}
					catch (SocketException e)
					{                        
						// A socket error ends only the inner loop; the outer loop restarts
						// listening unless end is set.
						MainFrm.Trace( "SocketException: " + e );
					}
				}
			}
			catch (Exception e)
			{                 
				MessageBox.Show( "Fail to start TCP/IP Server, please check if the TCP port is already in use" );
                MainFrm.Trace("Exception: " + e);
            }
            finally
            {
				if ( listener != null ) listener.Stop();
				lock ( clientList )
				{
					for ( int i=0 ; i<clientList.Count ; i++ )
					{
						StTcpSocket stsocket = (StTcpSocket)(clientList[i]);
						stsocket.Close();
					}
				}
            }

		}
		internal static int port = 0;
		
		/// <summary>
		/// Locked on itself, because sockets are added from the listener thread and removed from
		/// receive callbacks.
		/// </summary>
		private static ArrayList clientList = new ArrayList();  	         

		public static bool end = false;
		
		
	}
}
