/*
 * Names the kinds of row change and maps database value types onto the shared Constants type
 * codes, with 0xFF as unknown.
 */
namespace Studio.ADOServer.DB
{
  internal enum StDBChangeOperation
  {
    Insert = 0,
    Update = 1,
    Delete = 2
  }

  enum StDBType
  {
    BOOLEAN = Constants.TYPE_BOOL,
    INTEGER = Constants.TYPE_INTEGER,
    REAL = Constants.TYPE_REAL,
    STRING = Constants.TYPE_STRING,
    DATETIME = Constants.TYPE_TIMESTAMP,
    NULL = Constants.TYPE_NULL,
    UNKNOWN = 0xFF
  }
}
