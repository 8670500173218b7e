using System;

namespace PELRIMEX.Logic
{
    /// <summary>
    /// 설비의 NAS FTP 경로 연결 상태를 확인합니다.
    /// </summary>
    internal class FTPChecker
    {
        internal static FTPChecker Instance { get; } = new FTPChecker();

        internal event Engine.ChangeFTPState OnChangeFTPState;

        internal long FtpTimeoutTime { get; set; } = 3000;

        internal string FtpCheckDir { get; set; } = string.Empty;

        internal void Start()
        {
            // filled by issue "FTP checker (system type 1)"
        }

        internal void Stop()
        {
            // filled by issue "FTP checker (system type 1)"
        }

        internal void ReserveLoading() => throw new NotImplementedException(); // filled by issue "FTP checker (system type 1)"

        internal string GetState(string pEqpID, string pFtpPath = null) => throw new NotImplementedException(); // filled by issue "FTP checker (system type 1)"
    }
}
