// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which cannot be had here: the classes
// and members that Studio ADO Gateway calls, handing the work on to SQLite through Mono's
// Mono.Data.Sqlite. A connection string's Data Source is the SQLite file.
using System.Collections;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public class SqlCeConnection : IDbConnection
	{
		internal readonly SqliteConnection inner = new SqliteConnection();

		public string ConnectionString { get { return inner.ConnectionString; } set { inner.ConnectionString = value; } }
		public int ConnectionTimeout { get { return inner.ConnectionTimeout; } }
		public string Database { get { return inner.Database; } }
		public ConnectionState State { get { return inner.State; } }

		public IDbTransaction BeginTransaction() { return inner.BeginTransaction(); }
		public IDbTransaction BeginTransaction(IsolationLevel il) { return inner.BeginTransaction(il); }
		public void ChangeDatabase(string databaseName) { inner.ChangeDatabase(databaseName); }
		public void Close() { inner.Close(); }
		public IDbCommand CreateCommand() { return new SqlCeCommand { Connection = this }; }
		public void Dispose() { inner.Dispose(); }

		public void Open()
		{
			try { inner.Open(); }
			catch (SqliteException e) { throw new SqlCeException(e); }
		}
	}

	public class SqlCeCommand : IDbCommand
	{
		private readonly SqliteCommand inner = new SqliteCommand();
		private readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();
		private SqlCeConnection connection;

		public string CommandText { get { return inner.CommandText; } set { inner.CommandText = value; } }
		public int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
		public CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
		public IDataParameterCollection Parameters { get { return parameters; } }
		public IDbTransaction Transaction { get { return inner.Transaction; } set { inner.Transaction = (SqliteTransaction)value; } }
		public UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }

		public IDbConnection Connection
		{
			get { return connection; }
			set
			{
				connection = (SqlCeConnection)value;
				inner.Connection = connection == null ? null : connection.inner;
			}
		}

		public void Cancel() { inner.Cancel(); }
		public IDbDataParameter CreateParameter() { return new SqlCeParameter(); }
		/// <summary>
		/// Does nothing in this stub, while SQL Server Compact's Prepare prepares the command on
		/// the data source.
		/// </summary>
		public void Prepare() { }
		public void Dispose() { inner.Dispose(); }

		public int ExecuteNonQuery() { return Run(() => inner.ExecuteNonQuery()); }
		public object ExecuteScalar() { return Run(() => inner.ExecuteScalar()); }
		public IDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }
		public IDataReader ExecuteReader(CommandBehavior behavior) { return Run(() => inner.ExecuteReader(behavior)); }

		// Binds this command's parameters to the SQLite command, then runs it.
		private T Run<T>(Func<T> execute)
		{
			inner.Parameters.Clear();
			foreach (SqlCeParameter p in parameters)
				inner.Parameters.Add(new SqliteParameter(p.ParameterName, p.DbType) { Value = p.Value ?? DBNull.Value });
			try { return execute(); }
			catch (SqliteException e) { throw new SqlCeException(e); }
		}
	}

	public class SqlCeParameter : IDbDataParameter
	{
		public SqlCeParameter()
		{
			DbType = DbType.Object;
		}

		public SqlCeParameter(string parameterName, object value) : this()
		{
			ParameterName = parameterName;
			Value = value;
		}

		// The value is converted to the column type named here when it is bound.
		public SqlCeParameter(string parameterName, SqlDbType dbType) : this()
		{
			ParameterName = parameterName;
			// Only these six types are mapped, and any other leaves DbType.Object, whereas SQL
			// Server Compact's parameter takes on whatever SqlDbType it is given.
			switch (dbType)
			{
				case SqlDbType.Bit: DbType = DbType.Boolean; break;
				case SqlDbType.Int: DbType = DbType.Int32; break;
				case SqlDbType.Real: DbType = DbType.Single; break;
				case SqlDbType.Float: DbType = DbType.Double; break;
				case SqlDbType.DateTime: DbType = DbType.DateTime; break;
				case SqlDbType.NChar: DbType = DbType.StringFixedLength; break;
			}
		}

		public DbType DbType { get; set; }
		public ParameterDirection Direction { get; set; }
		public bool IsNullable { get; set; }
		public string ParameterName { get; set; }
		public string SourceColumn { get; set; }
		public DataRowVersion SourceVersion { get; set; }
		public object Value { get; set; }
		public byte Precision { get; set; }
		public byte Scale { get; set; }
		public int Size { get; set; }

		public override string ToString() { return ParameterName; }
	}

	public class SqlCeParameterCollection : ArrayList, IDataParameterCollection
	{
		public object this[string parameterName]
		{
			get { return this[IndexOf(parameterName)]; }
			set { this[IndexOf(parameterName)] = value; }
		}

		public bool Contains(string parameterName) { return IndexOf(parameterName) >= 0; }
		public void RemoveAt(string parameterName) { RemoveAt(IndexOf(parameterName)); }

		public int IndexOf(string parameterName)
		{
			for (int i = 0; i < Count; i++)
				if (((SqlCeParameter)this[i]).ParameterName == parameterName)
					return i;
			return -1;
		}
	}

	public class SqlCeException : Exception
	{
		public SqlCeException(SqliteException e) : base(e.Message, e)
		{
			// Errors here holds one line built from the SQLite error code and message, unlike SQL
			// Server Compact, whose Errors is a collection of SqlCeError objects.
			Errors = new List<string> { e.ErrorCode + ": " + e.Message };
		}

		// The errors of the failed call, one line each.
		public IList<string> Errors { get; private set; }
	}
}
