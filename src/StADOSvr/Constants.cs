/*
 * Type tags written as the first byte of each value that StBuffer encodes and decodes.
 */
namespace StADOSvr
{
	public class Constants
	{
		public const byte TYPE_BOOL		= 0;
		public const byte TYPE_INTEGER	= 1;
		public const byte TYPE_REAL		= 2;		
		public const byte TYPE_STRING	= 3;
		public const byte TYPE_CLASS	= 4;
		public const byte TYPE_TIMESTAMP= 5;
		public const byte TYPE_NULL		= 6;
	}
}
