using System;

namespace StADOSvr.ADO
{
	/// <summary>
	/// A database error. The message names the configuration and, where there is one, the command.
	/// </summary>
	public class StADOException : Exception
	{
		public StADOException( StDBConfig config, string command, Exception inner )
			: this( config, command, inner, inner != null ? inner.Message : "Database error" )
		{
		}

		public StADOException( StDBConfig config, string command, Exception inner, string message )
			: base( message + " " + config + ( command != null ? " [" + command + "]" : "" ), inner )
		{
		}
	}
}
