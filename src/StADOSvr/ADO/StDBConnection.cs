using System;
using System.Data;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Data.SqlServerCe;

namespace StADOSvr.ADO
{
	/// <summary> Classe que guarda conexão a um banco de dados. </summary>
	public class StDBConnection
	{
		/// <summary> Connections that can be used. </summary>
		internal const int MAIN = 0;    // Main connection
		internal const int BACK = 1;    // Secondary connection
		internal const int CONNECTIONS = 2;    // Number of connections
		
		// The criterias described below are supported
		// after the first 10 values, we have the operators used in parenteses, not, and, or
		public const int CRITERIA_EQUAL = 0; // Comparison
		public const int CRITERIA_NOT_EQUAL = 1; // Comparison
		public const int CRITERIA_LIKE = 2; // Comparison
		public const int CRITERIA_NOT_LIKE = 3; // Comparison (check the doc of your database)
		public const int CRITERIA_LESS = 4; // Comparison
		public const int CRITERIA_LESS_EQUAL = 5; // Comparison
		public const int CRITERIA_GREATER = 6; // Comparison
		public const int CRITERIA_GREATER_EQUAL = 7; // Comparison
		public const int MAX_VALUE_CRITERIA = 10; // Should be the biggest value for any comparison criteria, before the operators.
		public const int CRITERIA_OR = 11; // Logical operation
		public const int CRITERIA_AND = 12; // Logical operation
		public const int CRITERIA_PARENTESIS_OPEN = 13; // For grouping comparisions (open)
		public const int CRITERIA_PARENTESIS_CLOSE = 14; // For grouping comparisions (close)
		// Modos possíveis para salvar milisegundo que é algo não existente em alguns bancos de dados.
		// Possible modes to save miliseconds that doesn't exists in some databases.

		/// <summary>Save miliseconds only when the database provider allow or require. </summary>
		public const int MMS_PROVIDER = 0; // Provider default (miliseconds only if the database has support)
		/// <summary>Do not save miliseconds, only truncate (YYYY/MM/DD hh:mm:ss) </summary>
		public const int MMS_DISABLED = 1; // Do not save miliseconds, only truncate (YYYY/MM/DD hh:mm:ss)
		/// <summary>Save miliseconds appended to value (YYYY/MM/DD hh:mm:ss.mmm) </summary>
		public const int MMS_ENABLED = 2; // Save miliseconds appended to value (YYYY/MM/DD hh:mm:ss.mmm)
		/// <summary>Save miliseconds on another field (YYYY/MM/DD hh:mm:ss + mmm) </summary>
		public const int MMS_SEPARATE = 3; // Save miliseconds on another field (YYYY/MM/DD hh:mm:ss + mmm)

		/// <summary>Configuration for current database. </summary>
		private StDBConfig m_config = null;

		/// <summary>Cache for insert command. </summary>
		private string m_insertCmd = "";

		/// <summary>Table columns. </summary>
		private string[] m_columns = null;

		/// <summary>Column indexes at m_columns array. </summary>
		private int[] m_colIndexes = null;

		/// <summary>Table column types. </summary>
		private int[] m_types = null;

		/// <summary>Key columns (table index). </summary>
		private int[] m_keys = null;

		/// <summary>Key columns (configuration index). </summary>
		private int[] m_originalKeys = null;

		/// <summary>Query cache values. </summary>
		private int[] m_typesQuery = null;

		/// <summary>Last time the connection was opened. </summary>
		private int m_lastTick = 0;

		/// <summary>Current query row. </summary>
		private int m_pos = 0;

		/// <summary>Cached SqlParameter constructor. </summary>
		private ConstructorInfo m_paramConstructor = null;
		
		/// <summary>Cache for insert command. </summary>
		private IDbCommand m_cmdInsert = null;
		
		/// <summary>Database provider specific commands. </summary>
		private StDBProvider m_provider = null;
		  
		/// <summary>Connection pool storage. </summary>
		private static Hashtable m_connectionPool = new Hashtable();

		/// <summary>Connection pool storage for synchronize access. </summary>
		private static ArrayList m_connectionPoolStrings = new ArrayList();
		
		/// <summary>Current connection. </summary>
		internal IDbConnection m_connection = null;

		/// <summary>Current query connection. Is the main or secondary connection. </summary>
		internal IDbConnection m_queryConnection = null;

		/// <summary>A flag to indicate the last query failed to open connection.</summary>
		internal bool m_queryFailed = false;
	
		/// <summary>Current data reader for select queries. </summary>
		private IDataReader m_reader = null;

		/// <summary>Query result if reader is not available. </summary>
		private ArrayList m_dataRows = null;

		/// <summary>Query result obtained before the query. </summary>
		private ArrayList m_secDataRows = null;

		/// <summary>Cached insert command parameeters. </summary>
		private ArrayList m_InsertParameters = null;
		
		/// <summary>Create a new connection. </summary>
		/// <param name="config">Database configuration. </param>
		/// <param name="columns">Columns. </param>
		/// <param name="types">Column types. </param>
		/// <param name="keys">Table key columns. </param>
		public StDBConnection( StDBConfig config, string[] columns, int[] types, int [] keys )
		{
			this.m_dataRows = new ArrayList();
			this.m_secDataRows = new ArrayList();
			this.m_config = config;
			
			this.m_provider = StDB.GetProvider( config.connection );
			
			if( config.saveMSec == 0 ) // Get default values
				config.saveMSec = m_provider.saveMSec;
	
			if( config.colsExist == null )
				config.colsExist = new bool[columns.Length];
	
			ArrayList newCol, newType, newExists;
	
			// In separate-millisecond mode every timestamp column is followed by an extra integer
			// column named with the "_ms" suffix, so the physical column list grows and
			// m_colIndexes maps each configured column to its new position. Example: columns {Id,
			// When, Name} become {Id, When, When_ms, Name}, and m_colIndexes is {0, 1, 3}.
			if( config.saveMSec == MMS_SEPARATE )
			{
				// The extra capacity is only a growth hint for the added "_ms" columns; the lists
				// still grow past it if there are more timestamp columns.
				newCol = new ArrayList( columns.Length + MAX_VALUE_CRITERIA );
				newType = new ArrayList( types.Length + MAX_VALUE_CRITERIA );
				newExists = new ArrayList( config.colsExist.Length + MAX_VALUE_CRITERIA );
	
				m_colIndexes = new int[columns.Length];
	
				for( int i = 0, n = columns.Length; i < n; ++i )
				{
					// Record the physical index before adding, so it points at the column itself
					// and not at its "_ms" companion.
					m_colIndexes[i] = newCol.Count;
	
					newCol.Add( columns[i] );
					newType.Add( (int) types[i] );
					newExists.Add( (bool) config.colsExist[i] );
	
					if( types[i] == StDB.TYPE_TIMESTAMP )
					{
						newCol.Add( columns[i] + "_ms" );
						newType.Add( (int) StDB.TYPE_INTEGER );
						// Added columns are marked as not existing yet, so the table edit step can
						// create them.
						newExists.Add( (bool) false );
					}
				}
			}
			else
			{
				// Without separate milliseconds the physical layout equals the configured one, so
				// the index map is the identity.
				newCol = new ArrayList( columns );
				newType = new ArrayList( types );
				newExists = new ArrayList( config.colsExist );
				m_colIndexes = new int[columns.Length];
				for( int i = 0; i < columns.Length; i++ )
					m_colIndexes[i] = i;
			}
	
			// The bias column is always appended last; later code reaches it as m_columns.Length -
			// 1, so nothing may be appended after it.
			if( config.saveBias )
			{
				newCol.Add( "Bias" );
				newType.Add( (int) StDB.TYPE_INTEGER );
				newExists.Add( (bool) false );
			}
	
			this.m_columns = new string[newCol.Count];
			this.m_types = new int[newType.Count];
			// The configuration's colsExist array is replaced with one matching the physical
			// layout, so the config object is changed by this constructor.
			config.colsExist = new bool[newExists.Count];
	
			for( int i = 0; i < newCol.Count; ++i )
			{
				this.m_types[i] = (int) newType[i];
				this.m_columns[i] = (string) newCol[i];
				config.colsExist[i] = (bool) newExists[i];
			}
	
			if( keys != null && keys.Length > 0 )
			{
				ArrayList newIndex = new ArrayList();
	
				for( int i = 0; i < keys.Length; i++ )
				{
					// Keys arrive as configured column indexes and are turned into physical
					// indexes here; a key index outside the configured columns throws.
					int index = this.m_colIndexes[keys[i]];
	
					newIndex.Add( index );
	
					// A timestamp key in separate mode needs its "_ms" column as part of the key
					// too, which always sits right after it.
					if( this.m_types[index] == StDB.TYPE_TIMESTAMP &&
						config.saveMSec == MMS_SEPARATE )
						newIndex.Add( index + 1 );
				}
	
				// When bias is saved it also becomes part of the physical key.
				if( config.saveBias )
					newIndex.Add( this.m_columns.Length - 1 );
	
				this.m_keys = new int[newIndex.Count];
	
				for( int i = 0; i < newIndex.Count; i++ )
					this.m_keys[i] = (int) newIndex[i];
				// The unmapped keys are kept for comparing cached rows, which hold values in
				// configured order.
				this.m_originalKeys = keys;
			}
			
			// Connect errors are only traced, so a connection can still be built while the
			// database is unreachable; later calls retry the open.
			try
			{
				// Just to edit the table.
				this.OpenNonQuery();
			}
			catch( Exception exc )
			{
				StDB.Trace( exc.Message );
			} // Connect errors
	
			// Builds and caches the full insert text up front, since passing null selects every
			// column.
			CreateInsertCmd( null );
		}
	
		/// <summary>Check if there is an open connection available. </summary>
		/// <returns> true if connected, false other cases. </returns>
		internal bool IsConnected()
		{
			if( this.m_connection != null && this.m_connection.State != ConnectionState.Closed )
				return true;
			
			return false;
		}
		
		/// <summary>Returns a column delimited. </summary>
		/// <param name="col">Column index. </param>
		/// <returns> string of column. </returns>
		internal string GetColumn( int col ) 
		{ 
			return this.m_provider.columnDelimiterPrefix + this.m_columns[col] + this.m_provider.columnDelimiterSuffix; 
		}
	
		/// <summary>Returns the table delimited. </summary>
		/// <returns>Table. </returns>
		internal string GetTable() 
		{ 
				return this.m_provider.tableDelimiterPrefix + this.m_config.table + this.m_provider.tableDelimiterSuffix; 
		}
		
		/// <summary>Create a full insert command. </summary>
		/// <param name="values">Insert values. </param>
		/// <returns> string the command. </returns>
		internal string CreateInsertCmd( object[] values )
		{
			// i ends at the first null value, or at values.Length if there is none; only in that
			// second case is the cached full command reusable.
			int i = 0;
			if( values != null )
			{
				for( int n = values.Length; i < n; ++i )
				{
					if( values[i] == null || values[i] == DBNull.Value )
						break;
				}
			}
	
			if( this.m_insertCmd != null && this.m_insertCmd.Length > 0 ) 
				if( values == null || i >= values.Length ) 
					return this.m_insertCmd;
	  
			// With nulls present a shorter command is built that leaves those columns out, so they
			// take their database default.
			string strCmd = "INSERT INTO " + this.GetTable() + " (";
	
			// values must be at least as long as m_columns here, or indexing throws.
			for( int j = 0; j < this.m_columns.Length; ++j )
				if( values == null || 
					( values[j] != null && values[j] != DBNull.Value ) )
					strCmd += this.GetColumn( j ) + ", ";
	
			strCmd = strCmd.TrimEnd( ' ', ',' ) + " ) VALUES (";
			
			int count = 0;
			// Parameters are numbered by position in the command, not by column, so skipping null
			// columns keeps the numbers dense. Example: values {1, null, "a"} give parameters 0
			// and 1.
			for( int j = 0; j < this.m_types.Length; j++ )
				if( values == null || 
					( values[j] != null && values[j] != DBNull.Value ) ) 
				{
					strCmd += this.GetParam( count, true ) + ", ";
					++count;
				}
	
			strCmd = strCmd.TrimEnd( ' ', ',' ) + " )";
	
			// Only the all-columns text is cached; partial commands depend on which values are
			// null and are rebuilt each time.
			if( values == null )
				this.m_insertCmd = strCmd;
			
			return strCmd;
		}
		
		/// <summary>Returns the parameter delimited. </summary>
		/// <param name="nParam">Param number </param>
		/// <param name="usePrefix">True, to return the prefix with the parameter. </param>
		/// <returns>Param value. </returns>
		private string GetParam( int nParam, bool usePrefix )
		{
			string strParam = this.m_provider.valueString;
	
			// Some providers use numbered placeholders and others a single repeated marker; the
			// provider flag decides which.
			if( this.m_provider.valueAddNumber )
				strParam += nParam;
	
			// The prefix is needed in command text but not as the parameter object name.
			if( usePrefix ) return this.m_provider.valueStringPrefix + strParam;
			return strParam;
		}
		
		/// <summary>Create an update command without values (or parameters). </summary>
		/// <param name="cols">Columns that will be updated. </param>
		/// <returns>String the command. </returns>
		internal string CreateUpdateCmd( int [] cols )
		{
			string strCmd = "UPDATE " + this.GetTable() + " SET ";
			
			int count = 0;
			for( int i = 0; i < cols.Length; i++ )
			{
				// cols are configured indexes and are mapped to physical ones before naming the
				// column.
				int index = this.m_colIndexes[cols[i]];
				strCmd += this.GetColumn( index ) + "=" + this.GetParam( count, true ) + ", ";
	
				// A timestamp in separate mode takes two placeholders, one for the truncated value
				// and one for its "_ms" column, so count advances twice. Example: cols {Id, When}
				// give placeholders 0, 1 and 2.
				if( this.m_config.saveMSec == MMS_SEPARATE && 
					this.m_types[index] == StDB.TYPE_TIMESTAMP )
				{
					++count;
					strCmd += this.GetColumn( index + 1 ) + "=" + this.GetParam( count, true ) + ", ";
				}
				count++;
			}
	
			strCmd = strCmd.TrimEnd( ' ', ',' );
			
			return strCmd;
		}
	
		/// <summary>Create a delete command. </summary>
		/// <returns> string the command. </returns>
		internal string CreateDeleteCmd()
		{
			string strCmd = "DELETE FROM " + this.GetTable();
			return strCmd;
		}
		
		/// <summary>Create a parameter and set a value. </summary>
		/// <param name="index">Parameter number. </param>
		/// <param name="val">Parameter Value. </param>
		/// <param name="cmd">Command to receive the parameters. </param>
		/// <returns>The new created parameter. </returns>
		private IDbDataParameter CreateNewParam( int index, object val, IDbCommand cmd )
		{
			IDbDataParameter p = null;
			try
			{
				// The provider's (name, value) constructor is found once by reflection from a
				// sample parameter and reused, so every parameter after that comes from the same
				// provider type.
				if( this.m_paramConstructor == null )
				{
					p = cmd.CreateParameter();
					this.m_paramConstructor = p.GetType().GetConstructor( new Type[] { typeof( string ), typeof( object) } );
				}

				return (IDbDataParameter) 
					this.m_paramConstructor.Invoke( new object[] { 
						this.GetParam( index, false ), val } ); 
			}
			catch( Exception e )
			{
				// On failure the error is traced and thrown on to the caller.
				StDB.Trace( e.Message );
				throw;
			} // Invoke error
		}
		
		/// <summary>Create and fill the insert command parameters, and cache then. </summary>
		/// <param name="values">Values of parameter. </param>
		/// <returns>Command (with the parameters initialized). </returns>
		private IDbCommand GetInsertCommand( object[] values )
		{
			// Parameter objects are built once, one per physical column, and reused across inserts
			// until the cached command is dropped.
			if( this.m_cmdInsert == null || this.m_InsertParameters == null )
			{
				this.m_cmdInsert = this.m_connection.CreateCommand();
				
				// The size comes from the first values array passed in; later calls index the
				// cached list by column, so later arrays must not be longer.
				int valuesLength = values.Length;
	
				if( this.m_InsertParameters == null )
					this.m_InsertParameters = new System.Collections.ArrayList( valuesLength );
				else
					this.m_InsertParameters.Clear();
				
				System.Int32 i32Value = 0;
				double dValue = 0;
				string strValue = " ";
				// The sample values only fix each parameter's runtime type for the reflected
				// constructor; they are replaced before execution.
				DateTime dtValue = new DateTime( 2000, 10, 20, 10, 10, 10 );
				bool bValue = false;
				
				for( int i = 0; i < valuesLength; i++ )
				{
					// SQL Server Compact parameters are built directly with an explicit SqlDbType,
					// not through reflection.
					if( m_provider.name.Equals( "SQLCE" ) )
					{
						switch( m_types[i] )
						{
							case StDB.TYPE_INTEGER: 
								this.m_InsertParameters.Add( new SqlCeParameter( this.GetParam( i, false ), SqlDbType.Int ) );
								break;
							case StDB.TYPE_TEXT: 
								this.m_InsertParameters.Add( new SqlCeParameter( this.GetParam( i, false ), SqlDbType.NChar ) );
								break;
							case StDB.TYPE_DOUBLE: 
								this.m_InsertParameters.Add( new SqlCeParameter( this.GetParam( i, false ), SqlDbType.Float ) );
								break;
							case StDB.TYPE_BOOL: 
								this.m_InsertParameters.Add( new SqlCeParameter( this.GetParam( i, false ), SqlDbType.Bit ) );
								break;
							case StDB.TYPE_TIMESTAMP: 
								this.m_InsertParameters.Add( new SqlCeParameter( this.GetParam( i, false ), SqlDbType.DateTime ) );
								break;
						}
					}
					else
						switch( m_types[i] )
						{
							case StDB.TYPE_INTEGER: 
								this.m_InsertParameters.Add( this.CreateNewParam( i, i32Value, m_cmdInsert ) );
								break;
							case StDB.TYPE_TEXT: 
								this.m_InsertParameters.Add( this.CreateNewParam( i, strValue, m_cmdInsert ) );
								break;
							case StDB.TYPE_DOUBLE: 
								this.m_InsertParameters.Add( this.CreateNewParam( i, dValue, m_cmdInsert ) );
								break;
							case StDB.TYPE_BOOL: 
								this.m_InsertParameters.Add( this.CreateNewParam( i, bValue, m_cmdInsert ) );
								break;
							case StDB.TYPE_TIMESTAMP:
								this.m_InsertParameters.Add( this.CreateNewParam( i, dtValue, m_cmdInsert ) );
								break;
						}
				}
			}
			
			// The parameters are rebuilt on every call so that null columns are left out and the
			// numbering matches CreateInsertCmd.
			this.m_cmdInsert.Parameters.Clear();
			int count = 0;
			// Copia parâmetros
			for( int i = 0; i < values.Length; ++i )
				if( values[i] != null && values[i] != DBNull.Value )
				{
					IDbDataParameter p = (IDbDataParameter) m_InsertParameters[i];
					p.Value = values[i];
					// Renaming by position keeps names dense when earlier columns are null,
					// matching the placeholders in the command text.
					p.ParameterName = this.GetParam( count, false );
					this.m_cmdInsert.Parameters.Add( p );
					count++;
				}

			return this.m_cmdInsert;
		}
		
		/// <summary>Get and clear miliseconds from a timestamp. </summary>
		/// <param name="values">Row values. </param>
		/// <returns>Timestamp value without miliseconds (if need to convert then). </returns>
		private object[] GetSaveValues( object[] values )
		{
			if( this.m_config.saveMSec != StDBConnection.MMS_ENABLED || !this.m_config.saveBias ) // Timestamps to split or a bias to drop
			{
				// Splits each timestamp into the values that are saved. Physical index advances
				// once per stored value, while i walks the configured values.
				ArrayList result = new ArrayList( values.Length + 2 );
				int limit = values.Length;
				// The final element of values is skipped unless a bias is saved; the bias value,
				// when present, is passed through with the other values.
				if( !this.m_config.saveBias ) limit--;
				int index = 0;
				for( int i = 0; i < limit; i++ )
				{
					// m_types is read by physical index, so a timestamp that yields two values
					// moves index past its "_ms" column.
					if( m_types[index] == StDB.TYPE_TIMESTAMP )
					{
						object[] timestamp = GetTimeStamp( values[i] );
						for( int j = 0; j < timestamp.Length; j++ )
						{
							result.Add( timestamp[j] );
							++index;
						}
					}
					else
					{
						result.Add( values[i] );
						++index;
					}
				}
				
				return result.ToArray();
			}
			
			return values;
		}
		
		/// <summary>Get and clear miliseconds from a timestamp. </summary>
		/// <param name="values">Row values- </param>
		/// <param name="cols">Value columns. </param>
		/// <param name="criterias">Associated criterias. </param>
		/// <returns>Timestamp value without miliseconds (if need to convert then). </returns>
		private object[] GetValues( object[] values, int[] cols, int[] criterias )
		{
			if( this.m_config.saveMSec != StDBConnection.MMS_ENABLED ) // Without miliseconds appended
			{
				// Only values whose criteria is a comparison become parameters; logical operators
				// and parentheses carry no value and are dropped.
				ArrayList result = new ArrayList( values.Length + 2 );
								
				for( int i = 0, n = values.Length; i < n; ++i )
				{
					// With separate milliseconds a timestamp gives two entries, truncated time and
					// milliseconds, so result can be longer than values.
					if( CanAddParameter( criterias, i ) )
					{
						if( m_types[m_colIndexes[cols[i]]] == StDB.TYPE_TIMESTAMP )
						{
							object[] timestamp = GetTimeStamp( values[i] );
							for( int j = 0; j < timestamp.Length; j++ )
								result.Add( timestamp[j] );
						}
						else
							result.Add( values[i] );
					}
				}
				
				return result.ToArray();
			}
			
			return values;
		}
		
		/// <summary>Add a register to the database. </summary>
		/// <param name="values">Register values. </param>
		/// <returns> true if ok, false if fail. </returns>
		internal bool AddRegister( object [] values )
		{
			// A false return means no connection could be opened, for example within the retry
			// interval; no exception is thrown then.
			if( !this.OpenNonQuery() )
				return false;
	
			// The connection may be shared through the pool, so commands on it are serialized by
			// locking the connection object.
			lock( this.m_connection )
			{
				bool retVal = false;
				object[] saveValues = null;
				IDbCommand cmd = null;
				try
				{
					// The order is fixed: values are split first, then parameters and text are
					// built from the same split array so their counts agree.
					saveValues = this.GetSaveValues( values );
					cmd = GetInsertCommand( saveValues );
					cmd.CommandText = CreateInsertCmd( saveValues );
					
					cmd.ExecuteNonQuery();
					retVal = true;
				} // try
				catch( Exception exc ) // Insert error
				{ 
					for( int i = 0; cmd != null && i < cmd.Parameters.Count; i++ )
					{
						IDbDataParameter p = (IDbDataParameter) cmd.Parameters[i];
						StDB.Trace( p.Value.GetType().FullName );
						if( cmd != null && cmd is SqlCeCommand )
						{
							SqlCeParameter ceP = (SqlCeParameter) p;
							StDB.Trace( ceP.DbType.ToString() );
						}
						StDB.Trace( p.ToString() + ":" + p.Value.ToString() + ", " + p.Value.ToString().Length );
					}
	
					// The cached insert command is dropped so the next insert rebuilds it on a new
					// connection.
					m_cmdInsert = null;
	
					// Closing makes the next OpenNonQuery remove the pooled entry and reconnect.
					m_connection.Close();
					
					throw new StADOException( m_config, cmd != null ? cmd.CommandText : null, exc );
				}
				return retVal;
			}
		}
		
		/// <summary>This finalizer don't need to be virtual because is C#. This is the destructor in C++/CLI. </summary>
		internal void Destroy()
		{
			try
			{
				// The query is ended before the shared connection is released, because the reader
				// may still use that connection.
				EndQuery();
				CloseNonQuery();
				m_cmdInsert = null;
			} // const try
			catch( Exception exc ) // Destroy errors
			{ 
				StDB.Trace( exc.Message );
			}
		}
		
		/// <summary>Check if the query is valid (open). </summary>
		/// <returns> true if the query is open, false otherway. </returns>
		private bool IsValidQuery()
		{
			return IsValidQuery( false );
		}
		
		/// <summary>Check if the query is valid (open). Only rows is checked, not reader. </summary>
		/// <param name="onlyRows">Check the rows array instead the reader. </param>
		/// <returns> true if the query is open, false otherway. </returns>
		private bool IsValidQuery( bool onlyRows )
		{
			if( onlyRows ) 
			{
				// Scrolling backward or jumping needs the buffered rows; a live reader alone does
				// not support it.
				if( this.m_dataRows.Count == 0 )
					return false;
			}
			else if( this.m_reader == null && this.m_dataRows.Count == 0 )
					return false;
			
			return true;
		}
		
		/// <summary>Returns a value from the current query reader. </summary>
		/// <param name="col">The column index. </param>
		/// <returns>Value on reader. </returns>
		private object GetColValue( int col )
		{
			if(this.m_reader != null)
			{
				// Database null is returned as null, so callers test null and not DBNull.
				if( m_reader.IsDBNull( col ) ) return null;
				return this.m_reader.GetValue( col );
			}
			return null;
		}
		
		/// <summary>Get a timestamp with miliseconds from separated miliseconds field.Time is cloned, so, is not modified. </summary>
		/// <param name="time">Time value from database (can be a TimeSpan or a DateTime). </param>
		/// <param name="ms">Miliseconds value. </param>
		/// <returns>A DateTime or TimeSpan with miliseconds value filled. </returns>
		private object GetUnifiedTimeStamp( object time, object ms )
		{
			// A null millisecond value is taken as zero.
			Int32 mil = 0;
			if( ms != null )
				mil = Convert.ToInt32( ms );
			
			if( time is TimeSpan )
			{
				TimeSpan timeGood = (TimeSpan) time;
				// Rebuilding from its parts keeps only the hours, minutes and seconds of the
				// TimeSpan; the milliseconds come from the separate column.
				return new TimeSpan( timeGood.Hours, timeGood.Minutes, timeGood.Seconds, mil );
			}
			else
			{
				DateTime timeGood = Convert.ToDateTime( time );
				return new DateTime( timeGood.Year, timeGood.Month, timeGood.Day, timeGood.Hour, timeGood.Minute, timeGood.Second, mil );
			}
		}
		
		/// <summary> Returns the current row values. </summary>
		/// Returns the current row values.
		internal object[] GetRowValues()
		{
			// m_typesQuery has one entry per requested column, plus bias, while the reader has an
			// extra column per timestamp in separate mode; posDataReader tracks the reader side.
			object[] values = new object[this.m_typesQuery.Length];
			int posDataReader = 0;
			for( int i = 0, n = this.m_typesQuery.Length; i < n; ++i )
			{
				int colPos = posDataReader;
				try
				{
					values[i] = GetColValue( posDataReader );
					
					if( values[i] == null )
					{
						// A null timestamp must still skip its "_ms" column, or every later column
						// would be read one position off.
						if( this.m_config.saveMSec == StDBConnection.MMS_SEPARATE && 
							this.m_typesQuery[i] == StDB.TYPE_TIMESTAMP ) posDataReader += 2;
						else posDataReader++;
						continue;
					}
		
					switch( this.m_typesQuery[i] )
					{
						case StDB.TYPE_BOOL: 
						// Booleans are read back as integers, 0 or 1.
						case StDB.TYPE_INTEGER: values[i] = Convert.ToInt32( values[i] ); break;
						case StDB.TYPE_DOUBLE: values[i] = Convert.ToDouble( values[i] ); break;
						case StDB.TYPE_TEXT: values[i] = values[i].ToString(); break;
						case StDB.TYPE_TIMESTAMP: 
	
							if( this.m_config.saveMSec != StDBConnection.MMS_SEPARATE )
							{
								if( !( values[i] is TimeSpan ) )
									values[i] = Convert.ToDateTime( values[i] );
							}
							else
							{
								// Moves onto the "_ms" column; the shared increment below then
								// moves past it.
								posDataReader++;
								
								values[i] = GetUnifiedTimeStamp( values[i], GetColValue( posDataReader ) );
							}
							break;
					}
					
					posDataReader++;
				}
				catch( Exception exc )
				{
					// A value that fails to convert is replaced by a fixed default and the error
					// is traced, so one bad cell does not abort the row.
					switch( this.m_typesQuery[i] )
					{
						case StDB.TYPE_BOOL: 
						case StDB.TYPE_INTEGER: values[i] = 0; break;
						case StDB.TYPE_DOUBLE: values[i] = 0; break;
						case StDB.TYPE_TEXT: values[i] = 0; break;
						case StDB.TYPE_TIMESTAMP: values[i] = new DateTime( 1900, 1, 1 ); break;
					}
					// The next column is read at its own position, past a "_ms" column too.
					posDataReader = colPos + ( this.m_config.saveMSec == StDBConnection.MMS_SEPARATE && 
						this.m_typesQuery[i] == StDB.TYPE_TIMESTAMP ? 2 : 1 );
					StDB.Trace( exc.Message );
				}
			}
	
			return values;
		}
		
		/// <summary>Get the next register. </summary>
		/// <returns> The register, or null if EOF. </returns>
		internal object[] GetNext()
		{
			if( !this.IsValidQuery() ) return null;
			
			// With a live reader the next row is read from the database; otherwise the buffered
			// rows are stepped through.
			if( this.m_reader != null && !m_reader.Read() )
				return null;
			
			if( this.m_dataRows.Count > 0 )
			{
				// m_pos starts at -1 after EndQuery, so the first call moves to row 0.
				this.m_pos++;
	
				if( this.m_dataRows.Count <= this.m_pos || this.m_pos < 0 )
					return null;
			}
	
			if( this.m_reader != null )
				return GetRowValues();
			return (object[]) m_dataRows[this.m_pos];
		}
		
		/// <summary>Add a query row after the initial query. </summary>
		/// <param name="values">Values to add. </param>
		internal void AddSecQueryRegister( object[] values )
		{
			// Rows added here are merged into the next query result by AddSecDataRows and then
			// cleared.
			m_secDataRows.Add( values );
		}
		
		/// <summary>Get the previous register. </summary>
		/// <returns> null if não has the previous. </returns>
		internal object[] GetPrevious()
		{
			if( !this.IsValidQuery( true ) ) return null;
			
			// The position is moved even when there is no previous row, so it can go down to -1.
			this.m_pos--;
	  
			if( this.m_pos < 0 )
				return null;
			
			return (object[]) m_dataRows[this.m_pos];
		}

		/// <summary>Get a specific query row. </summary>
		/// <param name="pos">Position to get. </param>
		/// <returns>Get a specific query row. </returns>
		internal object[] GetAt( int pos )
		{
			if( !this.IsValidQuery( true ) ) return null;
			
			if( pos < 0 || pos >= this.m_dataRows.Count )
				return null;
			
			return (object[]) m_dataRows[pos];
		}
		
		/// <summary>Move the query to a specific query row. </summary>
		/// <param name="pos">Position to move. </param>
		/// <returns>True if ok, false if not supported. </returns>
		internal bool MoveTo( int pos )
		{
			if( !this.IsValidQuery( true ) ) return false;
			
			// Allow -1 and 0 to move to before the first and the first item.
			if( pos < -1 || pos > this.m_dataRows.Count )
				return false;
			
			this.m_pos = pos;
			return true;
		}
		
		/// <summary>Create a criteria for the current query. </summary>
		/// <param name="offset">Parameters result offset (to parameter naming). </param>
		/// <param name="criterias">Criterias to use. </param>
		/// <param name="criteriaCols">Criteria columns. </param>
		/// <param name="values">Values to compare. </param>
		/// <returns>Last number of parameter and the criteria as WHERE. </returns>
		internal string CreateCriteria(
			int offset, int[] criterias, int[] criteriaCols, object[] values )
		{
			try
			{
				// Null criterias mean no WHERE clause, which selects, updates or deletes every
				// row.
				if( criterias == null ) return "";
	
				string strCriteria = "";
				string strCmp = null;
				// Parameter numbers continue from offset, so an UPDATE can put its SET values
				// first and its WHERE values after them.
				int param = offset;
				
				for( int i = 0; i < criterias.Length; ++i )
				{
					// For operators, index stays 0 and is not used.
					int index = 0; // Provavelmente não será usado, apenas para quando há destinção de milisegundos.
					// Look at wath criteria use the value, not all indexes
					if( criterias[i] <= MAX_VALUE_CRITERIA )
					{
						index = this.m_colIndexes[criteriaCols[i]];
						if( this.m_config.saveMSec == MMS_SEPARATE && 
							m_types[index] == StDB.TYPE_TIMESTAMP )
						{
							strCriteria += " " + GetSeparateMSecCriteria( criterias[i], index, param, values[i] );

							// A null value in separate mode produces IS NULL text with no
							// parameters, so param is not advanced.
							if( values[i] == null || values[i] == DBNull.Value )
								continue;

							// A timestamp comparison in separate mode uses three parameters: time,
							// time again and milliseconds, matching the three FillValues adds.
							param += 3;

							continue;
						}
					}
					
					// A null value cannot be bound as a parameter: equality becomes IS NULL,
					// inequality becomes IS NOT NULL, and other comparisons are dropped with no
					// text.
					if( values[i] == null || values[i] == DBNull.Value )
					{
						if( criterias[i] <= MAX_VALUE_CRITERIA )
							switch( criterias[i] )
						{
							case CRITERIA_EQUAL: strCriteria += " " + this.GetColumn( index ) + " IS NULL" ;  continue;
							case CRITERIA_NOT_EQUAL: strCriteria += " " + this.GetColumn( index ) + " IS NOT NULL"; continue;
							default: continue;
						}
					}
	
					switch( criterias[i] )
					{
						case CRITERIA_EQUAL: strCmp = "=";  break;
						case CRITERIA_NOT_EQUAL: strCmp = "<>";  break;
						case CRITERIA_LIKE: strCmp = "LIKE";  break;
						case CRITERIA_GREATER: strCmp = ">";  break;
						case CRITERIA_GREATER_EQUAL: strCmp = ">=";  break;
						case CRITERIA_LESS: strCmp = "<";  break;
						case CRITERIA_LESS_EQUAL: strCmp = "<=";  break;
						
						case CRITERIA_OR: strCmp = "OR";  break;
						case CRITERIA_AND: strCmp = "AND";  break;
						case CRITERIA_PARENTESIS_OPEN: strCmp = "(";  break;
						case CRITERIA_PARENTESIS_CLOSE: strCmp = ")";  break;
	
						default: strCmp = " operation error "; break;
					}
					
					// Only comparisons take a parameter; operators add their keyword alone, so
					// criteria arrays have to put AND or OR between comparisons themselves.
					if( criterias[i] <= MAX_VALUE_CRITERIA )
					{
						strCriteria += " " + this.GetColumn( index ) + " " + strCmp;
						strCriteria += " " + this.GetParam( param, true );
						param++;
					}
					else
						strCriteria += " " + strCmp;
				}
	
				if( strCriteria.Length > 0 )
					return " WHERE " + strCriteria.TrimEnd( ',', ' ' );
				
				return "";
			} // Try
			catch(Exception exc) // Get error
			{ 
				StDB.Trace( exc.Message );
				// Rethrowing with "throw exc" resets the stack trace to this method.
				throw exc;
			}
		}
		
		/// <summary>Get a SQL where condition that separates miliseconds from a timestamps. </summary>
		/// <param name="criteria">Criteria to use. </param>
		/// <param name="col">Column to test. </param>
		/// <param name="param">Number of parameter. </param>
		/// <param name="val">Timestamp value. </param>
		/// <returns> Generated SQL command. </returns>
		private string GetSeparateMSecCriteria( int criteria, int col, int param, object val )
		{
			// With a null value only equality and inequality are allowed; the other comparisons
			// throw instead of producing invalid SQL.
			if( val == null || val == DBNull.Value )
				switch( criteria )
			{
				case CRITERIA_EQUAL: return GetColumn( col ) + " IS NULL AND " + GetColumn( col + 1 ) + " IS NULL";
				case CRITERIA_NOT_EQUAL: return "( " + GetColumn( col ) + " IS NOT NULL OR " + GetColumn( col + 1 ) + " IS NOT NULL )";
				default: throw new StADOException( m_config, null, null, "(null) value cannot be used with this operator" );
			} // switch
			
			// A split timestamp is compared as seconds first, then milliseconds on a tie. Example
			// for greater-or-equal: (T > p0 OR (T = p1 AND T_ms >= p2)). For equality the inner
			// parts are joined with AND.
			string op = "OR", cmp1, cmp2;
			
			switch( criteria )
			{
				case CRITERIA_EQUAL: cmp1 = "="; cmp2 = "="; op = "AND"; break;
				case CRITERIA_NOT_EQUAL: cmp1 = "<>"; cmp2 = "<>"; break;
				case CRITERIA_GREATER: cmp1 = ">";  cmp2 = ">";  break;
				case CRITERIA_GREATER_EQUAL: cmp1 = ">";  cmp2 = ">=";  break;
				case CRITERIA_LESS: cmp1 = "<";  cmp2 = "<"; break;
				case CRITERIA_LESS_EQUAL: cmp1 = "<";  cmp2 = "<=";  break;
				default: cmp1 = " operation error ";  cmp2 = " operation error "; break;
			} // switch
			
			string strCriteria = "";
			
			// The time placeholder appears twice, so the caller binds the same truncated time to
			// p0 and p1.
			strCriteria += "( " +
				GetColumn( col ) + " " + cmp1 + " " + GetParam( param, true ) + " " + op + " ( " +
					GetColumn( col ) + " = " + GetParam( param + 1, true ) + " AND " +
					GetColumn( col + 1 ) + " " + cmp2 + " " + GetParam( param + 2, true ) + " " +
				"))";
			
			return strCriteria;
		}
		
		/// <summary>Check if a parameter was used to a value (criterias less than "used constant". </summary>
		/// <param name="criterias">Criterias to check. </param>
		/// <param name="index">Current index to check. </param>
		/// <returns>True, yes, false if not. </returns>
		private bool CanAddParameter( int[] criterias, int index )
		{
			// Look at the first command used to see if that command has criterias (use a parameter)
			if( criterias == null ) return true;
	
			// Look at wath criteria use the value, not all indexes
			if( criterias[index] <= MAX_VALUE_CRITERIA ) 
				return true;
			
			return false;
		}
		
		/// <summary>Add values to the current command parameters. </summary>
		/// <param name="offset">Original parameters should start with same parameter name. </param>
		/// <param name="cmd">Current command. </param>
		/// <param name="cols">Values columns. </param>
		/// <param name="values">The values. </param>
		/// <param name="criterias">Criterias associated with the values use the following rule: if( (criteria & ALL_CRITERIAS) == 0 ) add. </param>
		/// <returns>Last parameter number -- 1. </returns>
		internal int FillValues( int offset, IDbCommand cmd, int[] cols, object[] values, int[] criterias )
		{
			return FillValues( offset, cmd, cols, values, criterias, false );
		}
	
		/// <summary>Add values to the current command parameters. </summary>
		/// <param name="offset">Original parameters should start with same parameter name. </param>
		/// <param name="cmd">Current command. </param>
		/// <param name="cols">Values columns. </param>
		/// <param name="values">The values. </param>
		/// <param name="criterias">Criterias associated with the values use the following rule: if( (criteria & ALL_CRITERIAS) == 0 ) add. </param>
		/// <param name="singleMs">Only the first information about timestamp without miliseconds. For Update method only! </param>
		/// <returns></returns>
		internal int FillValues( int offset, IDbCommand cmd, int[] cols, 
			object[] values, int [] criterias, bool singleMs )
		{
			// The return value is the number of parameters added, so a null values array adds
			// none.
			if( values == null ) return 0;
			
			// valuesParam is the split array, so valueIndex can move ahead of j when a timestamp
			// takes two entries.
			object[] valuesParam = GetValues( values, cols, criterias );
			
			int i = offset;
			
			int valueIndex = 0;
			if( this.m_config.saveMSec == StDBConnection.MMS_SEPARATE )
			{
				for( int j = 0; j < cols.Length; j++ )
					if( CanAddParameter( criterias, j ) )
				{
					// A null value adds no parameter, matching CreateCriteria, which then emits IS
					// NULL; in UPDATE mode it is bound, since CreateUpdateCmd has a placeholder for it.
					if( singleMs || ( valuesParam[valueIndex] != null && valuesParam[valueIndex] != DBNull.Value ) )
					{
						cmd.Parameters.Add( CreateNewParam( i++, valuesParam[valueIndex], cmd ) );
	
						if( m_types[m_colIndexes[cols[j]]] == StDB.TYPE_TIMESTAMP )
						{
							// In WHERE mode the truncated time is bound twice for the two time
							// placeholders of GetSeparateMSecCriteria; in UPDATE mode, singleMs,
							// it is bound once.
							if( !singleMs ) cmd.Parameters.Add( CreateNewParam( i++, valuesParam[valueIndex], cmd ) );
							valueIndex++;
							cmd.Parameters.Add( CreateNewParam( i++, valuesParam[valueIndex], cmd ) );
						}
					}
					else if( m_types[m_colIndexes[cols[j]]] == StDB.TYPE_TIMESTAMP )
						valueIndex++;
					
					valueIndex++;
				}
			}
			else for( int j = 0; j < cols.Length; j++ )
				if( CanAddParameter( criterias, j ) )
				{
					if( singleMs || ( valuesParam[valueIndex] != null && valuesParam[valueIndex] != DBNull.Value ) )
					{
						cmd.Parameters.Add( CreateNewParam( i, valuesParam[valueIndex], cmd ) );
						i++;
					}
					valueIndex++;
				}
			
			
			return i - offset;
		}
		
		/// <summary>Update a set of registers. </summary>
		/// <param name="cols">Columns to update. </param>
		/// <param name="values">Values to update. </param>
		/// <param name="criterias">Criterias to use in the WHERE. </param>
		/// <param name="criteriaCols">Columns of criterias. </param>
		/// <param name="criteriaValues">Values to use with criteria. </param>
		/// <returns>Number of affected registers or -1 if a error occurred. </returns>
		internal int Update( int[] cols, object[] values, int[] criterias, int [] criteriaCols,
			object[] criteriaValues )
		{
			if( !this.OpenNonQuery() )
				return -1;
	
			lock( this.m_connection )
			{
				IDbCommand cmd = null;
				try
				{
					cmd = this.m_connection.CreateCommand();
					
					string strCommand = CreateUpdateCmd( cols );
					// SET values are numbered first, and the WHERE parameters start right after
					// them.
					int result = FillValues( 0, cmd, cols, values, null, true );
	
					strCommand += CreateCriteria( result, criterias, 
						criteriaCols, criteriaValues );
					// Null criterias make FillValues treat every value as a parameter; this is
					// skipped only when criteriaValues is null.
					FillValues( result, cmd, criteriaCols, criteriaValues, criterias );
	
					cmd.CommandText = strCommand;
					
					return cmd.ExecuteNonQuery();
				} // try
				catch( Exception exc )// Update error
				{
					throw new StADOException( this.m_config, cmd != null ? cmd.CommandText : null, exc );
				}
			}
		}
		
		/// <summary>Delete a set of registers. </summary>
		/// <param name="criterias">Criterias to use in the WHERE. </param>
		/// <param name="criteriaCols">Criteria columns. </param>
		/// <param name="criteriaValues">Values to use with criteria. </param>
		/// <returns>Number of affected registers or -1 if a error occurred. </returns>
		internal int Delete( int[] criterias, int [] criteriaCols,
			object[] criteriaValues )
		{
			if( !this.OpenNonQuery() )
				return -1;
			
			lock( this.m_connection )
			{
				IDbCommand cmd = null;
				try
				{
					cmd = this.m_connection.CreateCommand();
	
					string strCommand = CreateDeleteCmd();
					
					strCommand += CreateCriteria( 0, criterias, criteriaCols, criteriaValues );
					FillValues( 0, cmd, criteriaCols, criteriaValues, criterias );
					
					cmd.CommandText = strCommand;
					
					
					return cmd.ExecuteNonQuery();
				} // try
				catch(Exception exc) // Delete error
				{ 
					if( cmd != null )
					{
						StDB.Trace( exc.Message + "[" + cmd.CommandText + "]" );
					}
					else
						StDB.Trace( exc.Message );
					
					throw new StADOException( m_config, cmd != null ? cmd.CommandText : null, exc );
				}
			}
		}
		
		/// <summary>Indicates the register pointer. </summary>
		/// <returns> The current query position; -1 if the query is closed. </returns>
		internal int GetCurrentPos()
		{
			if( !this.IsValidQuery() ) return -1;
			
			return this.m_pos;
		}
		
		/// <summary>Create a timestamp array that depends of the datatype. </summary>
		/// <param name="timeStamp">Timestamp value. </param>
		/// <returns>An array of timestamp depends of the time format. </returns>
		private object[] GetTimeStamp( object timeStamp )
		{
			object[] result;
	
			switch( this.m_config.saveMSec )
			{
				case StDBConnection.MMS_SEPARATE: // Use separate column for miliseconds
					result = new object[2]; // Two values
					break;
				
				default:
					result = new object[1]; // One value
					if( this.m_config.saveMSec == StDBConnection.MMS_ENABLED )
					{
						result[0] = timeStamp; // Value with miliseconds
						return result;
					}
					// Th next are only if source value was removed miliseconds before.
					break;
			}
	
			if( timeStamp == null || timeStamp == DBNull.Value )
			{
				result[0] = DBNull.Value;
				if( result.Length > 1 ) result[1] = DBNull.Value; // Separate ms
				return result;
			}
			
			if( timeStamp is DateTime )
			{
				DateTime dateTime = (DateTime) timeStamp;
				DateTime dateSaveTime = new DateTime(
					dateTime.Year, dateTime.Month, dateTime.Day,
					dateTime.Hour, dateTime.Minute, dateTime.Second );
				
				result[0] = dateSaveTime;
				
				if( this.m_config.saveMSec == StDBConnection.MMS_SEPARATE )
				{
					// Save the miliseconds
					int msec = dateTime.Millisecond;
					result[1] = msec;
				}
			}
			else if( timeStamp is TimeSpan )
			{
				TimeSpan timeSpan = (TimeSpan) timeStamp;
				TimeSpan timeSaveSpan = new TimeSpan( timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds );
				
				result[0] = timeSaveSpan;
				
				if( this.m_config.saveMSec == StDBConnection.MMS_SEPARATE )
				{
					// Save the miliseconds
					int msec = timeSpan.Milliseconds;
					result[1] = msec;
				}
			}
			return result;
		}
		
		/// <summary>Update the current query position. </summary>
		/// <param name="cols">Columns to update. </param>
		/// <param name="values">Values to update. </param>
		/// <returns> true if updated, false if not. </returns>
		internal bool UpdateCurrent( int[] cols, object[] values )
		{
			try
			{
				if( !this.IsValidQuery() ) return false;
				
				if( this.m_pos < 0 || this.m_pos >= this.m_dataRows.Count )
					return false;
	
				object[] curValues = (object[]) m_dataRows[m_pos];
				// Builds "col0 = v0 AND col1 = v1 AND ..." over every configured column, so the
				// row is found by all its buffered values and not by key. Even entries are
				// comparisons, odd entries are AND. Example: 3 columns give 5 entries.
				int criteriaLen = m_colIndexes.Length * 2  - 1;
				int[] criterias = new int[criteriaLen];
				int[] criteriaCols = new int[criteriaLen];
				object[] criteriaValues = new object[criteriaLen];
				int current;

				// Create criterias
				for( int i = 0; i < criteriaLen; i++ )
					if( i % 2 == 0 )
				{
					current = ( i + 1 ) / 2;
					criterias[i] = CRITERIA_EQUAL;
					// Null buffered values become IS NULL tests in CreateCriteria.
					criteriaValues[i] = curValues[current];
					criteriaCols[i] = current;
				}
				else
				{
					criterias[i] = CRITERIA_AND;
					criteriaValues[i] = null;
					criteriaCols[i] = -1;
				}

				int result = Update( cols, values, criterias, criteriaCols, criteriaValues );
				
				// The buffered row is changed only when the database reported at least one
				// affected row; -1 means no connection.
				if( result > 0 )
				{
					// Set values
					for( int i = 0; i < cols.Length; i++ )
						curValues[cols[i]] = values[i];
				}
				
				if( result <= 0 )
					return false;
				return true;
			}
			catch( Exception exc )
			{
				throw new StADOException( m_config, null, exc );
			}
		}
		
		/// <summary>Get a resulset that is not hold by query reader. </summary>
		/// <param name="top">Top count. </param>
		private void FillRandomData( int top )
		{
			m_dataRows.Clear();
			
			// Rows are capped at StDB.ST_MAX_RET_ROWS even when top is larger or not given.
			int maxRows = top > 0 && top < StDB.ST_MAX_RET_ROWS ? top : StDB.ST_MAX_RET_ROWS;
			
			// The count is tested after Read, so when the cap is reached one extra row has been
			// read and then discarded.
			while( this.m_reader.Read() && this.m_dataRows.Count < maxRows )
			{
				m_dataRows.Add( GetRowValues() );
			}
		}

		/// <summary>Put the rows stored before the query, is these rows is valid. </summary>
		/// <param name="orderCols">Order used by query. </param>
		/// <param name="ascOrder">Order direction. </param>
		private void AddSecDataRows( int[] orderCols, bool[] ascOrder )
		{
			if( m_secDataRows.Count <= 0 ) return;
			
			// Be sure that query result is sorted by register key
			RegisterComparer comp1 = new RegisterComparer( this.m_originalKeys, null, null );
			m_dataRows.Sort( comp1 );
			
			// Append rows from secundary source
			for( int i = 0, n = m_secDataRows.Count; i < n; ++i )
			{
				// Pending rows whose key is already in the result are not added, so the database
				// copy wins.
				if( m_dataRows.BinarySearch( 0, m_dataRows.Count,
					m_secDataRows[i], comp1 ) < 0 )
				{
					m_dataRows.Add( m_secDataRows[i] );
				}
			}
			
			// Reorder query result by query result
			RegisterComparer comp2 = new RegisterComparer( this.m_originalKeys, orderCols, ascOrder );
			// After merging, the rows are sorted again by the requested order, with the key as the
			// remaining criterion.
			m_dataRows.Sort( comp2 );
			m_secDataRows.Clear();
		}
		
		/// <summary>Get values array (vArray) from database using a query. </summary>
		/// <param name="cols">Query columns. </param>
		/// <param name="criterias">Query criterias. </param>
		/// <param name="criteriaCols">Criterias colums. </param>
		/// <param name="criteriaValues">Criteria values. </param>
		/// <param name="orderCols">Order columns. </param>
		/// <param name="ascOrder">Order direction. </param>
		/// <param name="top">Top count. </param>
		/// <param name="flags">Not used. </param>
		/// <param name="condition">Condition of query, if a manual function is used, else null. </param>
		/// <returns>Count of lines of query. </returns>
		internal int Query( int[] cols, int[] criterias, int[] criteriaCols,
			object[] criteriaValues, int[] orderCols, bool[] ascOrder, int top, int flags, string condition )
		{
			// Results of any earlier query are cleared but the connection is kept open for reuse.
			EndQuery( false );
			if( !OpenQuery() )
				return -1;
			
			string strColumns = "";
			string strSortby = "";
			
			// With bias saved, a bias integer is always read last after the requested columns.
			if( this.m_config.saveBias ) { m_typesQuery = new int[cols.Length+1]; m_typesQuery[cols.Length] = StDB.TYPE_INTEGER; }
			else m_typesQuery = new int[cols.Length];
	
			// Columns
			strColumns = "";
			if( this.m_config.saveMSec == StDBConnection.MMS_SEPARATE ) // Add miliseconds column
			{
				for( int i = 0; i < cols.Length; i++ )
				{
					int index = this.m_colIndexes[cols[i]];
					m_typesQuery[i] = m_types[index];
					
					strColumns += GetColumn( index ) + ", ";
					if( m_types[index] == StDB.TYPE_TIMESTAMP ) 
						strColumns += GetColumn( index + 1 ) + ", ";
				}
			}
			else
				for( int i = 0; i < cols.Length; i++ )
			{
				// The unseparated layout is an identity map, so cols are used directly as physical
				// indexes.
				m_typesQuery[i] = m_types[cols[i]];
				strColumns += GetColumn( cols[i] ) + ", ";
			}
	
			if( this.m_config.saveBias ) strColumns += GetColumn( this.m_columns.Length - 1 ) + ", ";
	
			strColumns = strColumns.TrimEnd( ',', ' ' );
	
			// Sortby (If needed)
			if( orderCols != null ) // Add sort by
			{
				strSortby += " ORDER BY ";
				if( this.m_config.saveMSec == StDBConnection.MMS_SEPARATE ) // Add miliseconds column
				{
					for( int i = 0; i < orderCols.Length; i++ )
					{
						strSortby += GetColumn( m_colIndexes[orderCols[i]] ) + (ascOrder[i] ? " ASC, " : " DESC, ");
						if( m_types[m_colIndexes[orderCols[i]]] == StDB.TYPE_TIMESTAMP ) 
							strSortby += GetColumn( m_colIndexes[orderCols[i]]+1 ) + (ascOrder[i] ? " ASC, " : " DESC, ");
					}
				}
				else
					for( int i = 0; i < orderCols.Length; i++ )
				{
					strSortby += GetColumn( m_colIndexes[orderCols[i]] ) + (ascOrder[i] ? " ASC, " : " DESC, ");
				}
				strSortby = strSortby.TrimEnd( ',', ' ' );
			}
	
			string cmdText = null;
			IDbCommand cmd = m_queryConnection.CreateCommand();
			
			try
			{
				cmdText = "SELECT ";
				
				// TOP is only added when the provider supports it; otherwise FillRandomData still
				// caps the rows.
				if( this.m_provider.enableTop && top > 0 )
					cmdText += "TOP " + top + " ";
				
				if( strColumns != null ) cmdText += strColumns + " FROM ";
				else cmdText += "* FROM ";

				cmdText += GetTable();
	
				// Use criterias or not
				if( condition == null || condition.Length < 1 )
				{
					if( criterias != null )
					{
						cmdText += CreateCriteria( 0, criterias, criteriaCols, criteriaValues );
						FillValues( 0, cmd, criteriaCols, criteriaValues, criterias );
					}
				}
				else // Use suppliled condition, skip generated condition
				{
					// A supplied condition is added as raw SQL and no parameters are bound.
					cmdText += " WHERE " + condition;
				}
				cmdText += strSortby;
				
				cmd.CommandText = cmdText;
				
				lock( this.m_queryConnection )
				{
					m_reader = cmd.ExecuteReader();
		
					if( m_reader != null )
					{
						// All rows are buffered and the reader closed right away, so backward
						// moves work and the connection is freed for other commands.
						FillRandomData( top );
						AddSecDataRows( orderCols, ascOrder );
						
						m_reader.Close();
						m_reader = null; // Not need for instant queries.
						
						return m_dataRows.Count;
					}
				}
			} // Try
			catch( Exception e ) // Query errors
			{ 
				if( m_queryConnection != null )
				{
					CloseQuery();
					EndQuery();
				}
				
				throw new StADOException( m_config, cmd != null ? cmd.CommandText : null, e );
			}
			
			return -1;
		}
	
		/// <summary>Close the current connection if is not closed. </summary>
		private void CloseQuery()
		{
			try
			{
				if( m_queryConnection != null && m_queryConnection.State != ConnectionState.Closed ) 
					m_queryConnection.Close();
			}
			catch( Exception exc ) // Connection errors
			{ 
				StDB.Trace( exc.Message );
			}
		}
		
		/// <summary>Close a query results. </summary>
		internal void EndQuery()
		{
			EndQuery( true );
		}
		
		/// <summary>Close a query results. </summary>
		/// <param name="close">True to close the connection, false to let availabe to query. </param>
		internal void EndQuery( bool close )
		{
			if( this.m_reader != null ) 
			{
				this.m_reader.Close();
				this.m_reader = null;
			}
			
			this.m_dataRows.Clear();
			if( close && this.m_queryConnection != this.m_connection )
				CloseQuery();
			this.m_pos = -1;
		}
		
		/// <summary>Check if is possible to try reconnect. </summary>
		/// <returns>True, if ok, otherway false. </returns>
		public bool CanRetry()
		{
			// A zero interval means no throttling: every call may retry.
			if( this.m_config.retryInterval == 0 )
				return true;
			
			// The last request time has been learn.
			if( this.m_lastTick == -1 )
			{
				this.m_lastTick = Environment.TickCount;
				return true;
			}
			
			// TickCount wraps around, so a negative difference is treated as the interval having
			// passed.
			int dif = Environment.TickCount - this.m_lastTick;
			if( dif < 0 || dif > m_config.retryInterval )
			{
				this.m_lastTick = Environment.TickCount;
				return true;
			}
			
			return false;
		}

		/// <summary>Close the current connection, both connections. </summary>
		internal void CloseConnection()
		{
			for( int i = 0; i < StDBConnection.CONNECTIONS; i++ )
			{
				IDbConnection connection = ( i == StDBConnection.MAIN ) ? m_connection : m_queryConnection;
				if( connection != null && connection.State != ConnectionState.Closed ) 
					connection.Close();
			}
		}
		
		/// <summary>Open a non query connection. No database edit. </summary>
		internal bool OpenNonQuery()
		{
			// A pooled connection that is no longer open is given back to the pool and forgotten,
			// and the insert command tied to it is dropped, before reconnecting.
			if( this.m_connection != null )
				if( this.m_connection.State != ConnectionState.Open )
			{
				CloseNonQuery();
				this.m_cmdInsert = null;
				this.m_connection = null;
			}
			else
				return true;

			string bonusLock = null;

			try
			{	// First synchronize the database configuration string.
				int pos;
				try
				{
					// The connection string instance stored in this list is the one used as the
					// lock, so every connection sharing the string locks the same object even when
					// its own string is a different instance.
					Monitor.Enter( m_connectionPoolStrings );
					if( !m_connectionPoolStrings.Contains( m_config.connection ) )
						m_connectionPoolStrings.Add( m_config.connection );

					pos = m_connectionPoolStrings.IndexOf( m_config.connection );
					bonusLock = (string) m_connectionPoolStrings[pos];
				} // try
				catch( Exception exc ) // Connection access error
				{
					StDB.Trace( "Error to access connection pool: " + exc.Message );
				} finally {
					Monitor.Exit( m_connectionPoolStrings );
				}

				// The per-string lock keeps two connections from opening or editing the same
				// database at once. If bonusLock is still null here, Monitor.Enter throws and the
				// open fails.
				Monitor.Enter( bonusLock );
				
				StDBConnectionItem item = null;
				
				try
				{
					Monitor.Enter( m_connectionPool );

					if( m_connectionPool.ContainsKey( m_config.connection ) ) 
					{
						item = (StDBConnectionItem) m_connectionPool[m_config.connection];
						m_connection = item.Get();
					}
										
					// A pooled connection found closed is dropped, and the code below opens a new
					// one.
					if( item != null && m_connection.State == ConnectionState.Closed )
					{
						m_connectionPool.Remove( m_config.connection ); 
						m_connection = null;
						item = null;
					}
				} // try
				finally 
				{
					Monitor.Exit( m_connectionPool );
				}
				
				if( item != null )
				{
					Monitor.Enter( this.m_connection );
	
					try 
					{
						// The table is edited on every attach to a pooled connection, so missing
						// columns, including added "_ms" and Bias columns, are checked each time.
						StDB.EditTable( this.m_connection, m_config, m_columns, m_types, m_keys );
					}
					finally
					{
						Monitor.Exit( this.m_connection );
					}
					                    
					return true;
				}
				
				// Within the retry interval no connect is tried and m_connection stays null, so
				// this returns false.
				if( CanRetry() )
					this.m_connection = StDB.OpenConnection( m_config, m_provider );
				
				if( this.m_connection != null )
				{
					StDB.EditTable( this.m_connection, m_config, m_columns, m_types, m_keys );
					
					try
					{
						Monitor.Enter( m_connectionPool );

						m_connectionPool.Add(
							m_config.connection,
							new StDBConnectionItem( this.m_connection ) );
					}
					finally
					{
						Monitor.Exit( m_connectionPool );
					}

					return true;
				}
				
				return false;
			} // try
			catch(Exception exc) // open error
			{ 
				throw new StADOException( m_config, null, exc );
			}
			finally
			{
				if( bonusLock != null ) 
					Monitor.Exit( bonusLock );
			}
		}
		
		/// <summary>Close the non query connection. </summary>
		internal void CloseNonQuery()
		{
			// Only the pool entry's use count is changed here; the connection object is not
			// closed.
			if( this.m_connection == null )
				return;
			
			try
			{
				Monitor.Enter( m_connectionPool );
				
				StDBConnectionItem item =
					(StDBConnectionItem) m_connectionPool[m_config.connection];
				
				// An entry opened again after this connection was found closed is not this one's.
				if( item != null && item.Instance == this.m_connection )
				{
					item.Free();
					// The pool entry is removed once no user is left.
					if( !item.IsInUse() )
						m_connectionPool.Remove( m_config.connection ); 
				}
			} // try
			catch(Exception exc) // Close error
			{ 
				throw new StADOException( m_config, null, exc );
			}
			finally
			{
				Monitor.Exit( m_connectionPool );
			}
		}
	
		/// <summary>Open the query connection. </summary>
		internal bool OpenQuery()
		{
			if( this.m_queryConnection != null &&
				this.m_queryConnection.State == ConnectionState.Closed )
					this.m_queryConnection = null;
			if( this.m_queryConnection != null ) return true;
			
			// Providers limited to one connection run queries on the shared main connection.
			if( this.m_provider.singleConnection )
			{
				if( !this.OpenNonQuery() )
					return false;
				
				this.m_queryConnection = this.m_connection;
				
				return true;
			}
			
			if( this.m_queryConnection == null ||
			    this.m_queryConnection.State == ConnectionState.Closed )
			{
				if( !this.m_config.connection.Equals("") )
				{
					// A new connect is tried if the last attempt succeeded, or if the retry
					// interval has passed.
					if( CanRetry() || !m_queryFailed )
					{
						try 
						{
							this.m_queryConnection = StDB.OpenConnection( this.m_config );
						}
						catch( Exception e ) // Query connect error
						{ 
							m_queryFailed = true;
							throw e;
						}
						
						// If no separate query connection could be made, the query falls back to
						// the main connection.
						if( this.m_queryConnection == null )
						{
							if( !this.OpenNonQuery() )
								this.m_queryFailed = true;
							this.m_queryConnection = this.m_connection;
						}
						else
						{
							m_queryFailed = false;
							// The table is edited only once per configuration on the query
							// connection, unlike the main connection path.
							if( !this.m_config.tableExist )
							{
								StDB.EditTable( this.m_queryConnection, m_config, m_columns, m_types, m_keys );
								this.m_config.tableExist = true;
							}
						}
					}
				}
			}
			
			if( this.m_queryConnection != null )
				return true;
			
			return false;
		}
	}
}
