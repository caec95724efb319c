/*
 * Forwards each trace line to the main form's trace output.
 */
using System.Windows.Forms;
using StADOSvr.Miscellaneous;


namespace StADOSvr
{
	public class StServerTracer : Tracer
	{
		public StServerTracer()
		{
		}

		public void Trace( string str )
		{
			MainFrm.Trace( str );
		}
	}
}
