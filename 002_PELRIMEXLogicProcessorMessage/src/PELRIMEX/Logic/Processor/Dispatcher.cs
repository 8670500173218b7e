using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor
{
    /// <summary>
    /// 검사 요청을 로그인한 리뷰PC 에 배정합니다.
    /// </summary>
    internal class Dispatcher
    {
        internal static Dispatcher Instance { get; } = new Dispatcher();

        internal void Init()
        {
            // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"
        }

        internal int DispatChingLock(Common pEqpUser, string pFtpAddr, string pMessage, string pSkipIP)
            => throw new NotImplementedException(); // filled by issue "Equipment messages and product dispatch (system type 1)"

        internal int DispatChingLock(Common pUser, string pMessage)
            => throw new NotImplementedException(); // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"

        internal void DBOpen(Common pUser) => throw new NotImplementedException(); // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"

        internal void DBClose(Common pUser) => throw new NotImplementedException(); // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"

        internal int RestoreState(Common pUser, string pFileName, string pCreateTime, string pCellID, string pUUID)
            => throw new NotImplementedException(); // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"
    }
}
