using System;
using System.Data;
using System.Collections;
using System.Threading;

using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer.DB;

namespace Studio.ADOServer
{
	/// <summary>
	/// 連線池每項的指標。
	/// </summary>
	class StDBConnectionPoolItem
	{
		/// <summary>
		/// Shared by every client that opens the same connection string.
		/// </summary>
		IDbConnection		m_connection;		// 連線
		/// <summary>
		/// Reference count. It starts at 1 for the opener, and the connection is closed when it
		/// reaches zero.
		/// </summary>
		int					m_count;			// 參考數目

		static int m_GCOnClose = -1;

		/// <summary>
		/// 初始化 StDBConnectionPoolItem 類別的新執行個體。
		/// </summary>
		public StDBConnectionPoolItem(IDbConnection connection)
		{
			m_connection = connection;
			m_count = 1;
		}

		/// <summary>
		/// 取得連線。
		/// </summary>
		public IDbConnection Instance
		{
			get
			{
				return m_connection;
			}
		}

		/// <summary>
		/// 取得連線。
		/// </summary>
		public IDbConnection Get()
		{
			m_count++;
			return m_connection;
			
		}

		/// <summary>
		/// 釋放連線。
		/// </summary>
		public bool Free()
		{
			m_count--;
			// Dispose runs in the finally block, so the connection is disposed and dropped even
			// when Close throws.
			if (m_count <= 0 && m_connection != null)
			{
				try
				{
					m_connection.Close();
				}
				catch {}
				finally {
					m_connection.Dispose();
					m_connection = null;
				}

				// GC for memory uses
				if (m_GCOnClose < 0)
				{
					m_GCOnClose = Studio.ADOServer.DB.StDBSettings.GetInt("Performance", "GCOnClose", 0);													
					if (m_GCOnClose < 0) m_GCOnClose = 0;
				}

				if (m_GCOnClose > 0) GC.Collect();
			}
			return true;
		}

		/// <summary>
		/// 連線目前是否使用中。
		/// </summary>
		public bool IsInUse()
		{
			if (m_count > 0) return true;
			return false;
		}
	}

	/// <summary>
	/// StADOSvr 連線池。
	/// </summary>
	public class StDBConnectionPool
	{		
		private	static Hashtable m_connectionPool = new Hashtable();			// Hashtable of opened connections.
		private static ArrayList m_connectionPoolStrings = new ArrayList();		// Synchronize helper

		private StDBConnectionPool()
		{}

		/// <summary>
		/// 開啟資料庫連線。
		/// </summary>
		/// <param name="sConnectionString">連線字串。</param>
		/// <param name="poolUser">新連線。</param>
		/// <returns>開啟的資料庫連線。</returns>
		static internal IDbConnection Open(string sConnectionString, IStDBConnectionPoolUser poolUser)
		{
			// Tunning sources of Obejct in key value, value is variable
			string key = null;
			IDbConnection connection = null;
			// Pool keys are the connection strings as given, so strings that differ only in case,
			// such as in a password, never share a connection.
			string upperKey = sConnectionString;

			try
			{
				try
				{
					lock(m_connectionPoolStrings)
					{
						// This list keeps one interned string instance per key, so that
						// Monitor.Enter locks the same object for equal strings and serializes
						// opens per connection string.
						if (m_connectionPoolStrings.Contains(upperKey) == false)
							m_connectionPoolStrings.Add(upperKey);
					
						int n = m_connectionPoolStrings.IndexOf(upperKey);
						key = (string) m_connectionPoolStrings[n];
					}							
				}
				catch (Exception e)
				{					
					Studio.ADOServer.ADO.StDB.Log(LogType.error, StResourceMgr.GetString("Trace.Error.Access.ConnPool") + " " + e.Message);
				}


				// Synchronize for each connection for speed
				Monitor.Enter(key);				
				/* Synchronize start ------------------------------------*/

				// Synchronize to avoid multiple object creation				
				StDBConnectionPoolItem item = null;				

				lock(m_connectionPool)
				{
					if (m_connectionPool.ContainsKey(upperKey))
					{						
						item = (StDBConnectionPoolItem) m_connectionPool[upperKey];
						
						if (item != null)
						{
							connection = item.Get();						
						}
                    }

					// In case connection is closed item should be removed.
					if (item != null && connection != null && connection.State == ConnectionState.Closed)
					{
						m_connectionPool.Remove(upperKey);
						item.Free();
						connection = null;
					}
				}

				// In case connection is not exist in pool
				if (connection == null) 
				{
					// The open happens outside the pool-wide lock but under the per-key lock, so a
					// slow open blocks only callers with the same string.
					connection = poolUser.OpenNewConnection();

					if (connection != null)
					{
						lock(m_connectionPool)
						{
							m_connectionPool.Add(upperKey, new StDBConnectionPoolItem(connection));
						}
					}
				}

				/* Synchronize end ------------------------------------*/
                                
			}
			catch (Exception e)			
			{
				Studio.ADOServer.ADO.StDB.Log(LogType.error, StResourceMgr.GetString("Trace.Error.Create.ConnPool") + " " + e.Message);
				throw e;
			}
			finally		
			{
				// The per-key lock is released only if it was taken; key stays null when the
				// string-list step failed.
				if (key != null) Monitor.Exit(key);
			}

			return connection;
		}

		/// <summary>
		/// 關閉資料庫連線。
		/// </summary>
		/// <param name="connectionString">連線字串。</param>
		/// <param name="connection">The connection that Open returned.</param>
		internal static void Close(string connectionString, IDbConnection connection)
		{
			try
			{
				lock (m_connectionPool) 
				{
					string upperKey = connectionString;					
					
					// Release a connection flag in ADOServer			
					StDBConnectionPoolItem item = (StDBConnectionPoolItem) m_connectionPool[upperKey];

					// An item opened again after this connection was found closed is not this one's.
					if (item != null && item.Instance == connection)
					{
						item.Free();
						// The entry is removed from the pool once its last reference is freed.
						if (item.IsInUse() == false)
						{
							m_connectionPool.Remove(upperKey);
						}
					}
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}
	}
}
