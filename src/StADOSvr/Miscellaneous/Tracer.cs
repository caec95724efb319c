namespace StADOSvr.Miscellaneous
{
	/// <summary>
	/// Interfaz para una clase que implemente trazas
	/// </summary>
	public interface Tracer
	{
		/// <summary>
		/// Sink for diagnostic text; StServerTracer forwards each call to MainFrm.Trace.
		/// </summary>
		void Trace( string str );
	}
}
