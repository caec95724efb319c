/*
 * Implements a framed request/response protocol over a byte stream. Received chunks are appended
 * to a buffer, and a small state machine moves from header to payload to footer, checking STX,
 * flags, size, checksum and ETX. Once a whole frame passes, the command byte selects an Execute
 * method: it reads typed values from the request, calls the StDB layer for database work and
 * writes a reply into the send buffer. Replies echo the request's counter and are framed by
 * CreateHeader and CreateFooter, and any exception becomes an error reply. When ProcessReceived
 * returns true, the caller sends SendSize bytes of SendBuffer and then calls Reset.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace StADOSvr
{
	/// <summary>
	/// Each instance tracks at most one open database handle; opening again closes the previous one
	/// first.
	/// </summary>
	public class StProtocol : Studio.ADOServer.IStProtocol
	{
		private StADOSvr.Miscellaneous.StBuffer m_recvbuf = new StADOSvr.Miscellaneous.StBuffer();
		private StADOSvr.Miscellaneous.StBuffer m_sndbuf = new StADOSvr.Miscellaneous.StBuffer();

		/// <summary>
		/// Frame layout: STX (1) + counter (4) + flags (1) + size (4) = 10 header bytes, then size
		/// payload bytes starting with the command, then checksum and ETX.
		/// </summary>
		const int HEADER_SIZE     = 10;
		const int FOOTER_SIZE     = 2;

		const int STX_POS         = 0;
		const int COUNTER_POS     = 1;
		const int FLAGS_POS       = 5;
		const int SIZE_POS        = 6;
		const int CMD_POS         = 10;
		const int RC_POS          = 10;
		const int START_DATA_POS  = 11;


		const int SERVER_VERSION  = 1;
		/// <summary>
		/// Largest accepted payload size (1 MiB); larger declared sizes are rejected before buffer
		/// space is reserved.
		/// </summary>
		const int MAX_MESSAGE_SIZE  = 1048576;


		/// <summary>
		/// Receive states, advanced in this order; SEND_ANSWER means a full frame was processed and
		/// a reply is ready.
		/// </summary>
		const int WAITING_HEADER     = 0;
		const int WAITING_DATA_START = 1;
		const int WAITING_DATA_END   = 2; 
		const int WAITING_FOOTER     = 3;
		const int SEND_ANSWER        = 4;

		const byte STX = 0x02;
		const byte ETX = 0x03;


		/// <summary>
		/// Payload size declared in the current header, and the whole frame length including header
		/// and footer.
		/// </summary>
		int m_nSize;
		int m_nTotsize;
		int m_nState;
		/// <summary>
		/// -1 means no database is open for this connection.
		/// </summary>
		private int m_handle = -1, m_nClientVersion;
		/// <summary>
		/// Only used to tag trace messages.
		/// </summary>
		private long m_ID;
		private Studio.ADOServer.StProtocolStatus m_status = Studio.ADOServer.StProtocolStatus.Created;

		const byte CMD_ERROR	  = 0x00;
		const byte CMD_VERSION	  = 0x01;
		const byte CMD_OPEN       = 0x10;
		const byte CMD_CLOSE      = 0x11;		
		const byte CMD_QUERY      = 0x20;
		const byte CMD_END_QUERY  = 0x21;
		const byte CMD_GET_REGISTERS   = 0x30;
		const byte CMD_ADD        = 0x40;
		const byte CMD_UPDATE	  = 0x45;		
		const byte CMD_UPDATE_CURRENT = 0x46;

		const byte CMD_DELETE     = 0x50;
		const byte CMD_DELETE_EX  = 0x51;

		const byte CMD_ADD_SEC_QUERY_DATA  = 0x80;

		const byte CMD_CLOSE_SERVER = 0x1F;

		private byte m_command;
		
		public byte[] SendBuffer
		{
			get
			{
				return m_sndbuf.Data;
			}
		}

		public int SendSize
		{
			get
			{
				return m_sndbuf.Length;
			}
		}

		public int DBConnection
		{
			get
			{
				return m_handle;
			}
		}

		public Studio.ADOServer.Miscellaneous.StConnectionType ConnectionType
		{
			get
			{
				return Studio.ADOServer.Miscellaneous.StConnectionType.StudioADO;
			}
		}

		public Studio.ADOServer.StProtocolStatus Status
		{
			get
			{
				return m_status;
			}
		}

		///////////////////////////////////////////////////////////////

		public StProtocol()
		{
			Reset();
		}

		public StProtocol(long ID) : this()
		{
			m_ID = ID;
		}

		/// <summary>
		/// Clears parse state for the next request; the send buffer is left as is because
		/// CreateHeader resets it when the next reply is built.
		/// </summary>
		public void Reset()
		{
			m_nState     = WAITING_HEADER;
			m_command    = CMD_ERROR;
			m_recvbuf.Reset();
			
		}

		public void Destroy()
		{
			StADOSvr.ADO.StDB.Close(m_handle);
		}

		/// <summary>
		/// Feeds one received chunk into the state machine. Returns true if a StException was
		/// caught or the state reached SEND_ANSWER; returns false for an empty chunk or while more
		/// bytes are needed.
		/// </summary>
		public bool ProcessReceived(byte[] buf , int bytes)
		{
			if ( bytes == 0 )
			{
				return false;
			}

			try 
			{				
				m_recvbuf.Add(buf , bytes);
			
				// Each Check method falls through to the next stage when enough bytes are present,
				// so a single call can go from header to finished reply.
				switch ( m_nState )
				{
					case WAITING_HEADER :
						CheckHeader();
						break;
					case WAITING_DATA_START:
						CheckDataStart();
						break;
					case WAITING_DATA_END :
						CheckDataEnd();
						break;
					case WAITING_FOOTER :
						CheckFooter();				
						break;
				}
			
			}
			catch ( StException ex )
			{
				// Protocol errors replace any partly built reply with a framed CMD_ERROR message
				// carrying the error code and text.
				CreateHeader();
				CreateErrorMsg( ex.ErrorCode ,  ex.Message );
				CreateFooter();
				StADOSvr.ADO.StDB.Trace( "[" + m_ID + "] " + ex.Message );
				return true;
			}
			catch ( Exception ex )
			{
				// Each database engine error is traced on its own before the generic error reply
				// is built.
				if ( ex is SqlCeException )
				{
					SqlCeException edbException = (SqlCeException) ex;						
                    for ( int i = 0 ; i < edbException.Errors.Count ; ++i )
                    {
						StADOSvr.ADO.StDB.Trace( edbException.Errors[i].ToString() );
                    }
				}	
				
				CreateHeader();
                // Any other exception is reported with SystemException (-22) and its message.
                CreateErrorMsg( (int)StErrors.SystemException , ex.Message );
				CreateFooter();
				StADOSvr.ADO.StDB.Trace( "[" + m_ID + "] " + ex.Message );
			}

			return m_nState == SEND_ANSWER;
		}
		
		
		private void Error( StErrors error )
		{
			throw new StException( error );
		}
		
		

		public void CheckHeader()
		{
		
			// STX is checked as soon as the first byte arrives, so a bad start byte fails without
			// waiting for the full header.
			if ( m_recvbuf.GetByte( STX_POS ) != STX )			
			{
				Error( StErrors.ProtocolStx );
			}

			if ( m_recvbuf.Length < HEADER_SIZE )
			{
				return;
			}

			if ( m_recvbuf.GetByte( FLAGS_POS ) != 0 )
			{
				Error( StErrors.ProtocolFlagNotSupported );
			}

			// Example: size 6 gives m_nTotsize 6 + 10 + 2 = 18 bytes for the whole frame.
			m_nSize = m_recvbuf.GetInt32( SIZE_POS );
			if ( m_nSize > MAX_MESSAGE_SIZE )
			{
                throw new StException(StErrors.ProtocolSize);
			}
			
			m_nTotsize = m_nSize + HEADER_SIZE + FOOTER_SIZE;			
						
			m_nState = WAITING_DATA_START;
			
			//aseguramos espacio para recibir todo el mensaje
			m_recvbuf.EnsureCapacity( m_nTotsize );

			// The command byte sits at offset 10, so data-start parsing needs more than
			// HEADER_SIZE bytes.
			if ( m_recvbuf.Length > HEADER_SIZE ) CheckDataStart();
		}
				
		public void CheckDataStart()
		{
			// CMD_VERSION frames must declare a payload of exactly 6 bytes, command byte included.
			m_command = m_recvbuf.GetByte( CMD_POS );
			
			switch ( m_command )
			{
				case CMD_VERSION:
					if ( m_nSize != 6 )
					{
						Error( StErrors.ProtocolSize );
					}
					break;
			}

			m_nState = WAITING_DATA_END;
			if ( m_recvbuf.Length >= START_DATA_POS ) CheckDataEnd();
		}
		
		public void CheckDataEnd()
		{
			// The payload is complete once the bytes after the header reach the declared size; the
			// footer is checked separately.
			if ( m_recvbuf.Length-HEADER_SIZE < m_nSize )
			{
				return;
			}

			m_nState = WAITING_FOOTER;			
			CheckFooter();
		}

		private void CheckFooter()
		{		
			// The checksum is the byte sum of the whole payload, command byte included, wrapping
			// modulo 256; for payload 0x01 0xFF it is 0x00.
			byte checksum = 0;			

			if ( m_recvbuf.Length < m_nTotsize  )
			{
				return;
			}
		
			int end = m_nSize + HEADER_SIZE;
			
			for ( int i = HEADER_SIZE; i < end; i++ )
			{			
				checksum += m_recvbuf.GetByte( i );
			}
					
			// The footer is at offset end (checksum) and end+1 (ETX).
			if ( m_recvbuf.GetByte( end ) != checksum )
			{
				Error( StErrors.ProtocolCs );
				
			}
				
			if ( m_recvbuf.GetByte( end+1 ) != ETX )
			{
				Error( StErrors.ProtocolEtx );	
			}
			
			// State is set before executing so that if a command fails, ProcessReceived still
			// returns true and the error reply is sent.
			m_nState = SEND_ANSWER;			
			
			ExecuteCommand();
		}

		private void ExecuteCommand()
		{
			// The reply header is written before the command runs; on failure the catch handler
			// calls CreateHeader again, which discards partial reply data.
			CreateHeader();
			
			// Parameter reads start just after the command byte.
			m_recvbuf.SetPos( START_DATA_POS ); //nos posicionamos en START_DATA_POS

			switch ( m_command )
			{
				case CMD_VERSION:
					ExecuteVersion();
					break;
				case CMD_OPEN:		
					ExecuteOpen();
					break;
				case CMD_CLOSE:
					ExecuteClose();
					break;
				case CMD_ADD:
					ExecuteAdd();
					break;
				case CMD_QUERY:
					ExecuteQuery();
					break;
				case CMD_END_QUERY:
					ExecuteEndQuery();
					break;
				case CMD_GET_REGISTERS:
					ExecuteGetRegisters();
					break;								
				case CMD_UPDATE:
					ExecuteUpdate();
					break;
				case CMD_UPDATE_CURRENT:
					ExecuteUpdateCurrent();
					break;
				case CMD_DELETE:
					ExecuteDelete();
					break;
				case CMD_DELETE_EX:
					ExecuteDeleteEx();
					break;
				case CMD_CLOSE_SERVER:
					ExecuteCloseServer();
					break;	
								
				case CMD_ADD_SEC_QUERY_DATA:
					ExecuteAddSecQueryData();
					break;

				// An unknown command byte raises ProtocolCmd, which becomes an error reply.
				default:
					Error( StErrors.ProtocolCmd );
					break;
			}
			
			CreateFooter();
		}

		private void ExecuteVersion()
		{	
			// The client version is only stored; the reply is CMD_VERSION followed by
			// SERVER_VERSION.
			m_nClientVersion = (int)m_recvbuf.GetValue();
			m_status = Studio.ADOServer.StProtocolStatus.HasVersion;

			m_sndbuf.Add( CMD_VERSION );
            m_sndbuf.AddValue(SERVER_VERSION);
		}

		/// <summary>
		/// Request order: connection config, table count, that many table names, one primary-key
		/// entry per table, then an int array read without a count argument.
		/// </summary>
		private void ExecuteOpen()
		{
			m_sndbuf.Add( CMD_OPEN );

			StADOSvr.ADO.StDBConfig config = new StADOSvr.ADO.StDBConfig();
			config.FromBuffer( m_recvbuf );

			int numTables = (int)m_recvbuf.GetValue();

			string[] tables = m_recvbuf.GetStringArray( numTables );

			int[] PKList = m_recvbuf.GetIntArray( numTables );

			int[] DetailTable = m_recvbuf.GetIntArray();
			
			// The existing handle is closed first, so each instance keeps at most one open
			// database.
			if ( m_handle != -1 )
			{
				StADOSvr.ADO.StDB.Close( m_handle );
			}
			
			m_handle = StADOSvr.ADO.StDB.Open( config , tables , PKList , DetailTable);
										
            // StDB.Open signals failure with -1.
            if (m_handle == -1)
            {
                throw new StADOSvr.ADO.StADOException(config, null, null, "Fail to open database");
            }
            
            
            m_status = Studio.ADOServer.StProtocolStatus.Open;
            // Reply: the new handle, then the connection flag from StDB.IsConnected.
            m_sndbuf.AddValue(m_handle);
			m_sndbuf.AddValue(StADOSvr.ADO.StDB.IsConnected(m_handle));			        
		}

		private void ExecuteClose()
		{
			m_sndbuf.Add( CMD_CLOSE );
			// The handle comes from the client and may differ from m_handle; the tracked handle is
			// cleared only when they match.
			int handle = (int)m_recvbuf.GetValue();
			m_sndbuf.AddValue( handle );
			StADOSvr.ADO.StDB.Close( handle );
			if ( handle == m_handle ) m_handle = -1;
			m_status = Studio.ADOServer.StProtocolStatus.Closed;
		}


		private void ExecuteQuery()
		{
			m_sndbuf.Add( CMD_QUERY );
			
			int handle = (int)m_recvbuf.GetValue();
			
			int[] fields = m_recvbuf.GetIntArray();

			int whereCount = (int)m_recvbuf.GetValue();
			
			// Where clauses arrive as (expression, operator, value) triples; with a zero count,
			// null arrays are passed to StDB.
			int[] whereExpression = whereCount>0?new int[whereCount]:null;
			int[] whereOperator = whereCount>0?new int[whereCount]:null;
			object[] whereValue = whereCount>0?new object[whereCount]:null;

			for ( int j = 0 ; j < whereCount ; j++ )
			{
				whereExpression[j] = (int)m_recvbuf.GetValue();
				whereOperator[j] = (int)m_recvbuf.GetValue();
				whereValue[j] = m_recvbuf.GetValue();
			}
			
			int orderByCount = (int)m_recvbuf.GetValue();
			
			// Order-by entries arrive as (field, ascending flag) pairs.
			int[] orderByField = orderByCount>0?new int[orderByCount]:null;
			bool[] orderAsc = orderByCount>0?new bool[orderByCount]:null;

			for ( int j = 0 ; j < orderByCount ; j++ )
			{
				orderByField[j] = (int)m_recvbuf.GetValue();
				orderAsc[j] = (bool)m_recvbuf.GetValue();
			}

			// count and offset are read after the clauses, in that order.
			int count = (int)m_recvbuf.GetValue();
			int offset = (int)m_recvbuf.GetValue();
			
			m_status = Studio.ADOServer.StProtocolStatus.HasQuery;
			// The reply payload is whatever StDB.Query returns, encoded as one value.
			m_sndbuf.AddValue( StADOSvr.ADO.StDB.Query(	handle , 
													fields , 
													whereExpression , whereOperator , whereValue , 
													orderByField , orderAsc , 
													count , offset ));
		}


		private void ExecuteEndQuery()
		{
			m_sndbuf.Add( CMD_END_QUERY );
			
			int handle = (int)m_recvbuf.GetValue();
			StADOSvr.ADO.StDB.EndQuery( handle );
			m_status = Studio.ADOServer.StProtocolStatus.ClosedQuery;

			m_sndbuf.AddValue( handle );
		}

		private void ExecuteGetRegisters()
		{
			m_sndbuf.Add( CMD_GET_REGISTERS );

			int handle = (int)m_recvbuf.GetValue();
			int pos = (int)m_recvbuf.GetValue();

			// pos -1 keeps the current position; any other value moves the cursor to pos-1 before
			// reading.
			if ( pos != -1 ) StADOSvr.ADO.StDB.MoveTo( handle , pos-1 );
			
  		
			int count = (int)m_recvbuf.GetValue();
            int numvalues=0;
			// Placeholder for the record count at START_DATA_POS, right after the command byte; it
			// is overwritten once the real count is known.
			m_sndbuf.AddValue( 0 ); // se reserva el sitio

			for ( ; count > 0 ; count-- )
			{
				// Reads up to count records, and a null from GetNext ends early. Example: count 5
				// with 3 rows left sends 3, then every field of each of those rows in order.
				object[] registro = StADOSvr.ADO.StDB.GetNext( handle );
				
				if ( registro == null )
				{
					break;
				}
                ++numvalues;
				int length = registro.Length;
				for ( int i=0 ; i<length ; i++ )
				{
                    m_sndbuf.AddValue(registro[i]);
				}
			}
						
			m_sndbuf.SetValueAt( START_DATA_POS , numvalues );
		}

		private void ExecuteAdd()
		{
			m_sndbuf.Add( CMD_ADD );
			
			int handle = (int)m_recvbuf.GetValue();
		
			object[] values = m_recvbuf.GetArray();
			
			// A false result raises a plain Exception, so the client gets error code
			// SystemException.
			if ( !StADOSvr.ADO.StDB.AddRegister( handle , values ))
			{
	   			throw new Exception( "Error to add new register" );
			}
		
			m_sndbuf.AddValue( true );
		}

		
		
		private void ExecuteUpdate()
		{
			m_sndbuf.Add( CMD_UPDATE );
			
			int handle = (int)m_recvbuf.GetValue();

			int[] fields = m_recvbuf.GetIntArray();
			// One value follows for each field index, in the same order.
			Object[] values = new Object[fields.Length];

			for ( int j = 0 ; j < fields.Length ; j++ )
			{
				values[j] = m_recvbuf.GetValue();
			}

			int whereCount = (int)m_recvbuf.GetValue();
			
			int[] whereExpression = whereCount>0?new int[whereCount]:null;
			int[] whereOperator = whereCount>0?new int[whereCount]:null;
			object[] whereValue = whereCount>0?new object[whereCount]:null;

			for ( int j = 0 ; j < whereCount ; j++ )
			{
				whereExpression[j] = (int)m_recvbuf.GetValue();
				whereOperator[j] = (int)m_recvbuf.GetValue();
				whereValue[j] = m_recvbuf.GetValue();
			}
			
			int updated = StADOSvr.ADO.StDB.Update( handle , 
														fields,
														values ,
														whereExpression , whereOperator , whereValue );

			// Zero rows updated is treated as an error, as is a negative result.
			if ( updated == 0 )
			{
				throw new Exception( "The update command did not update any register in the database" );
			}
			else if ( updated < 0 )
			{
				throw new Exception( "Fail to execute the update command" );
			}
			
			m_sndbuf.AddValue( updated );
		}
		
		
		private void ExecuteUpdateCurrent()
		{
			m_sndbuf.Add( CMD_UPDATE_CURRENT );
			
			int handle = (int)m_recvbuf.GetValue();			
			int pos = (int)m_recvbuf.GetValue();
			int[] fields = m_recvbuf.GetIntArray();
			Object[] values = new Object[fields.Length];

			for ( int j = 0 ; j < fields.Length ; j++ )
			{
				values[j] = m_recvbuf.GetValue();
			}
		
			// Unlike GetRegisters, pos is passed to MoveTo unchanged.
			StADOSvr.ADO.StDB.MoveTo( handle , pos );

			if ( !StADOSvr.ADO.StDB.UpdateCurrent( handle , 
														fields,
														values ))
			{
				throw new Exception( "Fail to update register" );
			}
			
			m_sndbuf.AddValue( true );
		}
		

		
		private void ExecuteDelete()
		{
			m_sndbuf.Add( CMD_DELETE );
			
			int handle = (int)m_recvbuf.GetValue();
			int whereCount = (int)m_recvbuf.GetValue();
			
			int[] whereExpression = whereCount>0?new int[whereCount]:null;
			int[] whereOperator = whereCount>0?new int[whereCount]:null;
			object[] whereValue = whereCount>0?new object[whereCount]:null;

			for ( int j = 0 ; j < whereCount ; j++ )
			{
				whereExpression[j] = (int)m_recvbuf.GetValue();
				whereOperator[j] = (int)m_recvbuf.GetValue();
				whereValue[j] = m_recvbuf.GetValue();
			}
			
			int deleted = StADOSvr.ADO.StDB.Delete( handle ,
															whereExpression , whereOperator , whereValue );
			// Zero and negative counts both become an error reply.
			if ( deleted <= 0 )
			{
				throw new Exception( "No register has been deleted." );
			}
			
			m_sndbuf.AddValue( deleted );
		}

		private void ExecuteDeleteEx() 
		{
			m_sndbuf.Add( CMD_DELETE_EX );

			// receive arguments
			int handle = (int)m_recvbuf.GetValue();
			int[] pks = m_recvbuf.GetIntArray();
			int n = (int)m_recvbuf.GetValue();

			// prepare operands
			int pkCount = pks.Length;
			// Builds pk1 AND pk2 AND ...; for pks {2,5}, whereCount is 3, expressions are {0,12,0}
			// and operators are {2,-1,5}.
			int whereCount = 2*pkCount-1;

			int[] whereExpr = new int[whereCount];
			int[] whereOps = new int[whereCount];

			// set the operand operators: even is equal(0), odd is "AND"(12)
			// set PK
			for ( int i=0 ; i<whereCount ; i++ )
			{
				if ( i%2==0)
				{
					whereExpr[i]=0;
					whereOps[i]=pks[i/2];
				}
				else
				{
					whereExpr[i]=12;
					whereOps[i]=-1;
				}
			}
			
			object[] whereValues = new Object[whereCount];
			// Reads pkCount key values per record, one for each even slot, and issues one delete
			// per record.
			for ( int i=0 ; i<n ; i++ )
			{
				for( int j=0 ; j<whereCount ; j++ )
				{
					if ( j%2==0)
					{
						whereValues[j] = m_recvbuf.GetValue();
					}
					else
					{
						//is a "AND" that we don't need to get from buffer
						whereValues[j] = null;
					}
				}

				// remove a register
				int r = StADOSvr.ADO.StDB.Delete(handle , whereExpr , whereOps , whereValues);
				// Each delete must remove exactly one row; records deleted in earlier iterations
				// are not undone when a later one fails.
				if (r!=1)
				{
					if (r>1)
					{
						throw new Exception("The primary key provided was repeated, multiple registers were removed");
					}
					else
					{
						throw new Exception("Fail to delete register");
					}
				}
			}
			
			m_sndbuf.AddValue( true );
		}

		private void ExecuteCloseServer()
		{
			// Sets ToClose and stops the server; the reply has no command byte, so its payload
			// size is zero.
			m_status = Studio.ADOServer.StProtocolStatus.ToClose;
			Studio.ADOServer.MainFrm.StopServer();
		}

		private void ExecuteAddSecQueryData()
		{
			m_sndbuf.Add( CMD_ADD_SEC_QUERY_DATA );
			
			int handle = (int)m_recvbuf.GetValue();
			// Each record is read as an array of exactly fields values.
			int fields = (int)m_recvbuf.GetValue();
			
			int count = (int)m_recvbuf.GetValue();
			for ( ; count > 0 ; count-- )
			{
				StADOSvr.ADO.StDB.AddSecQueryRegister( handle , m_recvbuf.GetArray( fields ) );
			}

			m_sndbuf.AddValue( true );
		}



		private void CreateHeader()
		{
			// Starts a fresh reply: STX, flags 0, the request's counter echoed back, and a size
			// placeholder.
			m_sndbuf.Reset();
			
			m_sndbuf.Add( STX );
			m_sndbuf.Add( (byte)0 );

			// counter
			m_sndbuf.Add( m_recvbuf.GetInt32(COUNTER_POS) );

			// size
			m_sndbuf.Add( 0 );
		}

		
		private void CreateFooter()
		{								
			// Fills in size with the payload length; a 6-byte payload gives size 6, and after
			// checksum and ETX an 18-byte frame.
			m_sndbuf.SetAt(SIZE_POS , m_sndbuf.Length - HEADER_SIZE );
			byte checksum = 0;
			int length = m_sndbuf.Length;
			for ( int i = HEADER_SIZE ; i < length; i++ )
			{
				checksum += m_sndbuf.Data[i];
			}
		
			m_sndbuf.Add( checksum );
			
			m_sndbuf.Add( ETX );
		}

		
		private void CreateErrorMsg( int error , string Message )
		{
			// Error payload: CMD_ERROR, the numeric code, then the message text.
			m_sndbuf.Add( CMD_ERROR );
			m_sndbuf.AddValue( error );
			
			m_sndbuf.AddValue( Message );
		}

	}

	/// <summary>
	/// Codes carried in error replies; framing errors use -1 to -10.
	/// </summary>
	internal enum StErrors
	{
		ProtocolStx               = -1 ,
		ProtocolCmd               = -2 ,
		ProtocolSize              = -3 ,
		ProtocolCs                = -4 ,
		ProtocolEtx               = -5 ,
		ProtocolDt                = -6 ,
		ProtocolInvalidValue      = -7 ,
		ProtocolFlagNotSupported  = -8 ,
		ProtocolInvalidMsgCounter = -9 ,
		ProtocolInvalidMsgSize    = -10,
		SocketIni                 = -20,
		TimeOut                   = -21,
        SystemException           = -22
    }
}
