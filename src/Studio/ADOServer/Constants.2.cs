using System;
namespace Studio.ADOServer
{
  public delegate T2 Func<T1, T2>(T1 arg);
}
