/*
 * Contract for an object that can open a new database connection.
 */
namespace Studio.ADOServer.DB
{
  using System.Data;
  using Studio.ADOServer.ADO;

  internal interface IStDBConnectionPoolUser
  {
    IDbConnection OpenNewConnection();
  }
}
