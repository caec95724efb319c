/*
 * Declares the kinds of query source and bit values for table-creation options.
 */
namespace Studio.ADOServer.DB
{
  internal enum StDBQueryType
  {
    Table = 0,
    SqlSelect = 1
  }

  internal enum CreateTableOption
  {
    CreatePK = 0x01,
    AddColumns = 0x02
  }
}
