using PELRIMEX.Comunication.Wrap;
using System;
using System.Collections.Concurrent;

namespace PELRIMEX.Logic.Processor
{
    /// <summary>
    /// 검사 요청을 로그인한 리뷰PC 에 배정합니다.
    /// </summary>
    internal class Dispatcher
    {
        internal static Dispatcher Instance { get; } = new Dispatcher();

        /// <summary>로그인한 사용자별 전용 DB 연결</summary>
        private readonly ConcurrentDictionary<Common, DOBS.Framework.DB.MSSQL.Engine> mUserDB = new ConcurrentDictionary<Common, DOBS.Framework.DB.MSSQL.Engine>();

        internal void Init()
        {
            // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"
        }

        internal int DispatChingLock(Common pEqpUser, string pFtpAddr, string pMessage, string pSkipIP)
            => throw new NotImplementedException(); // filled by issue "Equipment messages and product dispatch (system type 1)"

        internal int DispatChingLock(Common pUser, string pMessage)
            => throw new NotImplementedException(); // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"

        internal void DBOpen(Common pUser) => throw new NotImplementedException(); // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"

        /// <summary>
        /// 사용자 전용 DB 연결을 닫습니다. 연결이 없으면 아무 것도 하지 않습니다.
        /// </summary>
        internal void DBClose(Common pUser)
        {
            if (mUserDB.TryRemove(pUser, out var db))
                db.Close();
        }

        internal int RestoreState(Common pUser, string pFileName, string pCreateTime, string pCellID, string pUUID)
            => throw new NotImplementedException(); // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"
    }
}
