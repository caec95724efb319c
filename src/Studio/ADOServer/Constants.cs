/*
 * Declares byte codes for value types, which StDBType reuses as its member values, and a generic
 * one-argument delegate type.
 */
namespace Studio.ADOServer
{
  public class Constants
  {
    public const byte TYPE_BOOL = 0;
    public const byte TYPE_INTEGER = 1;
    public const byte TYPE_REAL = 2;
    public const byte TYPE_STRING = 3;
    public const byte TYPE_CLASS = 4;
    public const byte TYPE_TIMESTAMP = 5;
    public const byte TYPE_NULL = 6;
  }

  public delegate T2 Func<T1, T2>(T1 arg);
}
