using System;
using System.Resources;


namespace Studio.ADOServer
{
	/// <summary>
	/// 프로토콜 처리에서 사용하는 예외 사항 코드이다.
	/// </summary>
	public enum StErrors
	{
        /// <summary>
        /// STX Error
        /// </summary>
        ProtocolStx, 

        /// <summary>
        /// Packet size Error
        /// </summary>
        ProtocolSize,

        /// <summary>
        /// Command Error
        /// </summary>
        ProtocolCmd,

        /// <summary>
        /// Check size Error
        /// </summary>
        ProtocolCs,

        /// <summary>
        /// ETX error
        /// </summary>
        ProtocolEtx,

        /// <summary>
        /// data error
        /// </summary>
        ProtocolDt
	}

	/// <summary>
	/// 프로토콜 예외 클래스입니다.
	/// </summary>
	class StException : ApplicationException
    {
        int error; // error code

        /// <summary>
        /// exeption code
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return error;
            }
        }


        /// <summary>
        /// 클래스 생성자
        /// </summary>
        /// <param name="error">에러 코드</param>
        public StException(StErrors error)
            : base(GetErrorMessage(error))
        {
            // ErrorCode is the enum's ordinal, so ProtocolStx gives 0 and ProtocolDt gives 5.
            this.error = (int)error;
        }

        /// <summary>
        /// 에러 메시지 반환
        /// </summary>
        /// <param name="error">에러 코드</param>
        /// <returns>에러 메시지</returns>
        private static string GetErrorMessage(StErrors error)

        {
            switch (error)
            {
                case StErrors.ProtocolStx:
                    return StResourceMgr.GetString("ProtocolStx");

                case StErrors.ProtocolSize:
                    return StResourceMgr.GetString("ProtocolSize");

                case StErrors.ProtocolCmd:
                    return StResourceMgr.GetString("ProtocolCmd");

                case StErrors.ProtocolCs:
                    return StResourceMgr.GetString("ProtocolCs");

                case StErrors.ProtocolEtx:
                    return StResourceMgr.GetString("ProtocolEtx");

                case StErrors.ProtocolDt:
                    return StResourceMgr.GetString("ProtocolDt");

                default:
                    // An undefined enum value produces an empty message.
                    return "";
            }
        }
    }   
}
