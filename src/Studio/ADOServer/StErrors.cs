namespace Studio.ADOServer
{
  internal enum StErrors
  {
    ProtocolStx = -1,
    ProtocolCmd = -2,
    ProtocolSize = -3,
    ProtocolCs = -4,
    ProtocolEtx = -5,
    ProtocolDt = -6,
    ProtocolInvalidValue = -7,
    ProtocolFlagNotSupported = -8,
    ProtocolInvalidMsgCounter = -9,
    ProtocolInvalidMsgSize = -10,
    SocketIni = -20,
    TimeOut = -21,
    SystemException = -22
  }
}
