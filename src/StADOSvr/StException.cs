/*
 * Application exception carrying a numeric StErrors code, with its message looked up by
 * MainFrm.CultureString under the protocol error's name.
 */
using System;

namespace StADOSvr
{
	class StException : System.ApplicationException		
	{
		int error;

		public int ErrorCode
		{
			get 
			{
				return error; 
			}			
		}		

		public StException(StErrors error) : base(GetErrorMessage(error))
		{			
			this.error = (int)error;			
		}

		/// <summary>
		/// Only the six protocol errors get a message; any other code gives an empty one.
		/// </summary>
		private static string GetErrorMessage(StErrors error)
		{
			switch (error) {
				case StErrors.ProtocolStx:
					return MainFrm.CultureString("ProtocolStx");
				case StErrors.ProtocolSize:
					return MainFrm.CultureString("ProtocolSize");
				case StErrors.ProtocolCmd:
					return MainFrm.CultureString("ProtocolCmd");
				case StErrors.ProtocolCs:
					return MainFrm.CultureString("ProtocolCs");
				case StErrors.ProtocolEtx:
					return MainFrm.CultureString("ProtocolEtx");
				case StErrors.ProtocolDt:
					return MainFrm.CultureString("ProtocolDt");										
			}
			return "";
		}
	}
}
