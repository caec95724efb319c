using System;
using System.Collections;
using System.Data;
using System.Reflection;
using StADOSvr.Miscellaneous;

namespace StADOSvr.ADO
{
	/// <summary>
	/// Handle table of the open database connections, and what they share: the providers read from
	/// the settings file, connections made by reflection, the table edit and the tracer.
	/// </summary>
	public class StDB
	{
		// Column types, as the wire format tags them.
		public const int TYPE_BOOL = Constants.TYPE_BOOL;
		public const int TYPE_INTEGER = Constants.TYPE_INTEGER;
		public const int TYPE_DOUBLE = Constants.TYPE_REAL;
		public const int TYPE_TEXT = Constants.TYPE_STRING;
		public const int TYPE_TIMESTAMP = Constants.TYPE_TIMESTAMP;

		/// <summary>Most rows that a query keeps. </summary>
		public const int ST_MAX_RET_ROWS = 10000;

		/// <summary>Open connections by handle. Handles start at 1 and are never reused. </summary>
		private static Hashtable m_connections = new Hashtable();
		private static int m_nextHandle = 1;

		/// <summary>Providers by name, each read once from the settings file. </summary>
		private static Hashtable m_providers = new Hashtable();

		private static Tracer m_tracer = null;

		private StDB()
		{
		}

		public static void SetTracer( Tracer tracer )
		{
			m_tracer = tracer;
		}

		public static void Trace( string str )
		{
			Tracer tracer = m_tracer;
			if( tracer != null )
				tracer.Trace( str );
		}

		/// <summary>Opens a connection to a table. </summary>
		/// <returns>The handle, or -1 where the connection cannot be made. </returns>
		public static int Open( StDBConfig config, string[] columns, int[] types, int[] keys )
		{
			try
			{
				StDBConnection connection = new StDBConnection( config, columns, types, keys );
				lock( m_connections )
				{
					int handle = m_nextHandle++;
					m_connections[handle] = connection;
					return handle;
				}
			}
			catch( Exception exc )
			{
				Trace( exc.Message );
			}
			return -1;
		}

		/// <summary>Closes a connection; an unknown handle is ignored. </summary>
		public static void Close( int handle )
		{
			StDBConnection connection;
			lock( m_connections )
			{
				connection = (StDBConnection) m_connections[handle];
				m_connections.Remove( handle );
			}
			if( connection != null )
				connection.Destroy();
		}

		private static StDBConnection Get( int handle )
		{
			StDBConnection connection;
			lock( m_connections )
			{
				connection = (StDBConnection) m_connections[handle];
			}
			if( connection == null )
				throw new Exception( "Invalid database handle: " + handle );
			return connection;
		}

		public static bool IsConnected( int handle )
		{
			return Get( handle ).IsConnected();
		}

		public static int Query( int handle, int[] cols, int[] criterias, int[] criteriaCols,
			object[] criteriaValues, int[] orderCols, bool[] ascOrder, int top, int flags )
		{
			return Get( handle ).Query( cols, criterias, criteriaCols, criteriaValues, orderCols, ascOrder, top, flags, null );
		}

		public static void EndQuery( int handle )
		{
			Get( handle ).EndQuery();
		}

		public static bool MoveTo( int handle, int pos )
		{
			return Get( handle ).MoveTo( pos );
		}

		public static object[] GetNext( int handle )
		{
			return Get( handle ).GetNext();
		}

		public static bool AddRegister( int handle, object[] values )
		{
			return Get( handle ).AddRegister( values );
		}

		public static int Update( int handle, int[] cols, object[] values, int[] criterias, int[] criteriaCols,
			object[] criteriaValues )
		{
			return Get( handle ).Update( cols, values, criterias, criteriaCols, criteriaValues );
		}

		public static bool UpdateCurrent( int handle, int[] cols, object[] values )
		{
			return Get( handle ).UpdateCurrent( cols, values );
		}

		public static int Delete( int handle, int[] criterias, int[] criteriaCols, object[] criteriaValues )
		{
			return Get( handle ).Delete( criterias, criteriaCols, criteriaValues );
		}

		public static void AddSecQueryRegister( int handle, object[] values )
		{
			Get( handle ).AddSecQueryRegister( values );
		}

		/// <summary>Splits the Provider= part off a connection string. </summary>
		/// <param name="connection">Connection string. </param>
		/// <param name="rest">The connection string without its Provider= part. </param>
		/// <returns>The provider name, upper-cased; SQLCE where there is none. </returns>
		private static string SplitProvider( string connection, out string rest )
		{
			string name = "SQLCE";
			rest = "";
			foreach( string part in connection.Split( ';' ) )
			{
				string[] pair = part.Split( new char[] { '=' }, 2 );
				if( pair.Length == 2 && pair[0].Trim().ToUpper() == "PROVIDER" )
					name = pair[1].Trim().ToUpper();
				else if( part.Trim().Length > 0 )
					rest += part + ";";
			}
			return name;
		}

		/// <summary>Returns the provider that a connection string names. </summary>
		public static StDBProvider GetProvider( string connection )
		{
			string rest;
			string name = SplitProvider( connection, out rest );
			lock( m_providers )
			{
				StDBProvider provider = (StDBProvider) m_providers[name];
				if( provider != null )
					return provider;

				// Every field but the name is a key of the provider's section, named as the field.
				provider = new StDBProvider( name );
				string file = Studio.ADOServer.DB.StDBSettings.FileName;
				foreach( FieldInfo field in typeof( StDBProvider ).GetFields() )
				{
					if( field.Name == "name" )
						continue;
					if( field.FieldType == typeof( string ) )
						field.SetValue( provider, IniFile.GetINIValue( file, name, field.Name, "" ) );
					else if( field.FieldType == typeof( int ) )
						field.SetValue( provider, IniFile.GetINIInt( file, name, field.Name, (int) field.GetValue( provider ) ) );
					else
						field.SetValue( provider, IniFile.GetINIInt( file, name, field.Name, (bool) field.GetValue( provider ) ? 1 : 0 ) != 0 );
				}
				m_providers[name] = provider;
				return provider;
			}
		}

		/// <summary>Opens a connection of the provider's class. </summary>
		/// <returns>The open connection, or null where it fails. </returns>
		public static IDbConnection OpenConnection( StDBConfig config, StDBProvider provider )
		{
			try
			{
				string connectionString;
				SplitProvider( config.connection, out connectionString );
				if( config.user != null && config.user.Length > 0 )
					connectionString += "User ID=" + config.user + ";";
				if( config.pass != null && config.pass.Length > 0 )
					connectionString += "Password=" + config.pass + ";";

				IDbConnection connection = (IDbConnection) Assembly.Load( provider.assembly ).CreateInstance( provider.connectionClass );
				connection.ConnectionString = connectionString;
				connection.Open();
				return connection;
			}
			catch( Exception exc )
			{
				Trace( "Fail to open connection " + config + ": " + exc.Message );
			}
			return null;
		}

		public static IDbConnection OpenConnection( StDBConfig config )
		{
			return OpenConnection( config, GetProvider( config.connection ) );
		}

		/// <summary>Finds which columns the table has; with autoCreate, creates the table or adds
		/// the missing columns. </summary>
		public static void EditTable( IDbConnection connection, StDBConfig config, string[] columns, int[] types, int[] keys )
		{
			StDBProvider provider = GetProvider( config.connection );
			string table = provider.tableDelimiterPrefix + config.table + provider.tableDelimiterSuffix;
			IDbCommand cmd = connection.CreateCommand();

			config.tableExist = false;
			config.colsExist = new bool[columns.Length];
			try
			{
				cmd.CommandText = "SELECT * FROM " + table + " WHERE 1=0";
				using( IDataReader reader = cmd.ExecuteReader() )
				{
					for( int i = 0; i < reader.FieldCount; i++ )
						for( int j = 0; j < columns.Length; j++ )
							if( string.Compare( reader.GetName( i ), columns[j], true ) == 0 )
								config.colsExist[j] = true;
				}
				config.tableExist = true;
			}
			catch( Exception )
			{
				// No such table.
			}

			if( !config.autoCreate )
				return;

			if( !config.tableExist )
			{
				string strCmd = "CREATE TABLE " + table + " (";
				for( int i = 0; i < columns.Length; i++ )
					strCmd += GetColumnDefinition( provider, columns[i], types[i] ) + ", ";

				if( !config.disablePK && keys != null && keys.Length > 0 )
				{
					strCmd += "PRIMARY KEY (";
					for( int i = 0; i < keys.Length; i++ )
						strCmd += provider.columnDelimiterPrefix + columns[keys[i]] + provider.columnDelimiterSuffix + ", ";
					strCmd = strCmd.TrimEnd( ',', ' ' ) + ")";
				}
				cmd.CommandText = strCmd.TrimEnd( ',', ' ' ) + ")";
				cmd.ExecuteNonQuery();

				config.tableExist = true;
				for( int i = 0; i < columns.Length; i++ )
					config.colsExist[i] = true;
				return;
			}

			for( int i = 0; i < columns.Length; i++ )
				if( !config.colsExist[i] )
				{
					cmd.CommandText = "ALTER TABLE " + table + " ADD " + GetColumnDefinition( provider, columns[i], types[i] );
					cmd.ExecuteNonQuery();
					config.colsExist[i] = true;
				}
		}

		/// <summary>Returns a column's name, delimited, and its provider type keyword. </summary>
		private static string GetColumnDefinition( StDBProvider provider, string column, int type )
		{
			string keyword;
			switch( type )
			{
				case TYPE_BOOL: keyword = provider.boolType; break;
				case TYPE_INTEGER: keyword = provider.integerType; break;
				case TYPE_DOUBLE: keyword = provider.realType; break;
				case TYPE_TIMESTAMP: keyword = provider.timeStampType; break;
				default: keyword = provider.stringType; break;
			}
			return provider.columnDelimiterPrefix + column + provider.columnDelimiterSuffix + " " + keyword;
		}
	}
}
