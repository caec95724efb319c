/*
 * Reference-counts one shared database connection. The count starts at 1 for the creator, Get adds
 * a holder, and Free removes one, closing an open connection when the count reaches zero.
 */
using System.Data;


namespace StADOSvr.ADO
{
    public class StDBConnectionItem
    {
        IDbConnection m_connection;
        int m_count;

        public StDBConnectionItem(IDbConnection connection)
        {
            m_connection = connection;
            m_count = 1;
        }

        /// <summary>
        /// Returns the connection without counting a new holder.
        /// </summary>
        public IDbConnection Instance
        {
            get { return m_connection; }
        }

        public IDbConnection Get()
        {
            m_count++;
            return m_connection;
        }

        public bool Free()
        {
            m_count--;
            if (m_count == 0 && m_connection != null)
            {
                if (m_connection.State == System.Data.ConnectionState.Open)
                    m_connection.Close();
            }
            return true;
        }

        public bool IsInUse()
        {
            if (m_count > 0)
                return true;
            return false;
        }
    }
}
