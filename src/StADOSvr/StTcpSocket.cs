using System;
using System.Net.Sockets;
using System.Windows.Forms;


namespace StADOSvr
{
	class StTcpSocket
	{	
		StProtocol protocol;
		Socket socket = null;
		/// <summary>
		/// Receive buffer reused for every read. A frame larger than this arrives over several
		/// reads.
		/// </summary>
		byte[] buffer = new byte[2048];


		public StTcpSocket( Socket socket )
		{ 
			this.socket = socket;
			protocol = new StProtocol();		
			
			// Keep-alive lets the OS detect peers that vanish without closing.
			socket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.KeepAlive,1);
			// Reading starts at once. PerformRead runs on a thread-pool thread.
			socket.BeginReceive( buffer , 0 , buffer.Length , SocketFlags.None , new AsyncCallback(PerformRead) , this );						
		}


		public void Close()
		{
			if ( socket != null )
			{
				socket.Close();
			}
			if ( protocol != null)
			{
				protocol.Destroy();
			}
		}


		private void PerformRead(IAsyncResult ar)
		{
			try
			{				
				// si no lo hemos recibido completo dejamos todo como 
				// esta a la espera de volver a ser llamado
				if ( !ar.IsCompleted ) return;
				
				// tenemos fin de dato de recepcion, obtenemos los bytes recibidos
				int bytes = socket.EndReceive( ar );

				// preparamos para poder ser utilizado de nuevo en la recepcion de datos.
				// no lo hacemos aqui ya que en el procesamiento de los datos recibidos puede
				// que no haya terminado de procesar los datos de recepcion.
				
				if ( protocol.ProcessReceived( buffer , bytes ) )
				{									
					// procesamiento completo, enviamos todos los datos aunque
					// el ultimo caracter sea 0 (presuponemos que es texto),
					// este caracter dejar de tener importancia.
					socket.Send(protocol.SendBuffer ,0 , protocol.SendSize , SocketFlags.None);								
					// Clears parser state for the next request on the same connection.
					protocol.Reset();
				} 
				
				// Zero bytes means the peer closed. The next read is posted only after the current
				// data was processed, because the buffer is shared.
				if ( socket.Connected && bytes>0 )
                {
					socket.BeginReceive(buffer,0,buffer.Length, SocketFlags.None ,new AsyncCallback(PerformRead) , this );				
				}
				else
				{
					Close();
					StTcpServer.RemoveSocket( this ); 
					return;

				}
				
				
			}
			catch (SocketException)
			{
				Close();
				StTcpServer.RemoveSocket( this );		
			}
            catch (Exception e)
            {
                MainFrm.Trace("Exception: " + e.Message);
                // The socket itself is closed by RemoveSocket, which calls Close.
                if (protocol != null) protocol.Destroy();
                StTcpServer.RemoveSocket( this );
            }
		}
	}
}
