using StADOSvr.Miscellaneous;

namespace StADOSvr.ADO
{		
	/// <summary>
	/// Settings for one database link, serialized field by field through StBuffer.
	/// </summary>
	public class StDBConfig
	{													
		public string		connection = "";
		public string		user = "";
		public string		pass = "";
		public int			retryInterval;
		public string		table = "";
		public bool			tableExist = false;
		public bool			autoCreate;
		public bool			saveBias;
		public int			saveMSec;
		public bool			disablePK;

		// columns
		public bool[]		colsExist = null;

		public StDBConfig()
		{						
		}

		/// <summary>
		/// FromBuffer reads the same fields in the same order, so a field added here must be added
		/// there at the same position.
		/// </summary>
		public void ToBuffer(StBuffer buf)
		{
			// for future at the moment we don't need a version control..
			buf.AddValue(1);
			buf.AddValue(connection);
			buf.AddValue(user);
			buf.AddValue(pass);

			// WA por problemas de compatibilidad ya
			// que esta habiendo desbordamiento de 
			// valores (el maximo solo puede aceptar)
			// 2147483. Pasamos en Segundos.
			buf.AddValue(retryInterval / 1000);

			buf.AddValue(table);
			buf.AddValue(autoCreate);
			buf.AddValue(saveBias);
			buf.AddValue(saveMSec);
			buf.AddValue(disablePK);
		}

		public void FromBuffer(StBuffer buf)
		{
			// The leading integer is the format version that ToBuffer writes first.
			int ver = (int)buf.GetValue();			
			connection = (string)buf.GetValue();
			user = (string)buf.GetValue();
			pass = (string)buf.GetValue();
			retryInterval = (int)buf.GetValue();
			// The value arrives in seconds and is kept in milliseconds, e.g. 30 becomes 30000.
			retryInterval *= 1000;	// WA entra en Segundos.
			table = (string)buf.GetValue();
			autoCreate = (bool)buf.GetValue();
			saveBias = (bool)buf.GetValue();
			saveMSec = (int)buf.GetValue();
			disablePK = (bool)buf.GetValue();
		}

		public override string ToString()
		{
			string str = "";
			if (connection != null) str += "<ConStr: " + connection + ">";
			if (table != null)  str += "<Table: " + table + ">";
			return str;
		}
	}
}
