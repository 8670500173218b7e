using PELRIMEX.Comunication.Wrap;
using System;
using System.Collections.Concurrent;
using System.Data;

namespace PELRIMEX.Logic.Processor
{
    /// <summary>
    /// 검사 요청을 로그인한 리뷰PC 에 배정합니다.
    /// </summary>
    internal class Dispatcher
    {
        internal static Dispatcher Instance { get; } = new Dispatcher();

        private readonly object mLock = new object();

        /// <summary>로그인한 사용자별 전용 DB 연결</summary>
        private readonly ConcurrentDictionary<Common, DOBS.Framework.DB.MSSQL.Engine> mUserDB = new ConcurrentDictionary<Common, DOBS.Framework.DB.MSSQL.Engine>();

        internal void Init()
        {
            // filled by issue "Dispatcher mode (system type 2): cell dispatch and its messages"
        }

        /// <summary>
        /// 설비의 검사 요청을 로그인한 리뷰PC 에 배정하여 RREQ 를 송신합니다. (System Type 1)
        /// SelectDispatching 의 순서대로 pSkipIP 를 제외하고 처음 찾은 리뷰PC 에 배정하며,
        /// 성공하면 0, 배정할 리뷰PC 가 없으면 ErrorCodes.NotFoundReviewPC 를 돌려줍니다.
        /// </summary>
        internal int DispatChingLock(Common pEqpUser, string pFtpAddr, string pMessage, string pSkipIP)
        {
            string locID = ExternalMethods.Parsing(pMessage, "LOC_ID");
            string eqpID = ExternalMethods.Parsing(pMessage, "EQP_ID");
            string model = ExternalMethods.Parsing(pMessage, "MODEL");
            string lotID = ExternalMethods.Parsing(pMessage, "LOT_ID");
            string trayID = ExternalMethods.Parsing(pMessage, "TRAY_ID");
            string productID = ExternalMethods.Parsing(pMessage, "PRODUCT_ID");
            lock (mLock)
            {
                using (DataTable dt = Engine.Instance.DBManagement.GetData(Queries.SelectDispatching(this, eqpID)))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        string ip = row["review_pc_ip"].ToString();
                        if (ip == pSkipIP || row["state"].ToString() != "Y"
                            || !Engine.Instance.JPCUsers.TryGetValue(ip, out Common user) || !user.State || user.IsLogoutWait || user.ID != row["user_id"].ToString())
                            continue;

                        Engine.Instance.DBManagement.Execute(Queries.InsertProductCur(this, model, lotID, trayID, productID, eqpID, ip));
                        user.Request("RREQ", $"LOC_ID={locID} EQP_ID={eqpID} MODEL={model} LOT_ID={lotID} TRAY_ID={trayID} PRODUCT_ID={productID} "
                            + $"{Items(pMessage, "CAT")} {Items(pMessage, "IMG")} FTP_ADDR={pFtpAddr}", Engine.Instance.S9F9_TimeoutInterval);
                        Engine.Instance.Logger.INFO($"{eqpID} {productID} -> {ip} ({user.ID}) 배정");
                        return 0;
                    }
                }
                Engine.Instance.DBManagement.Execute(Queries.InsertProductHist(this, model, lotID, trayID, productID, string.Empty, ErrorCodes.NotFoundReviewPC, eqpID, pMessage));
                Engine.Instance.Logger.WARN($"{eqpID} {productID} 를 배정할 리뷰PC 없음.");
                return ErrorCodes.NotFoundReviewPC;
            }
        }

        /// <summary>메세지의 CAT 또는 IMG 목록 (XXX_LIST=n XXX[1]=... XXX[n]=...)</summary>
        private static string Items(string pMessage, string pList)
        {
            int count = ExternalMethods.Int32(ExternalMethods.Parsing(pMessage, $"{pList}_LIST"));
            string items = $"{pList}_LIST={count}";
            for (int i = 1; i <= count; i++)
            {
                string value = ExternalMethods.Parsing(pMessage, $"{pList}[{i}]");
                items += $" {pList}[{i}]={(value.Contains(" ") ? $"[{value}]" : value)}";
            }
            return items;
        }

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
