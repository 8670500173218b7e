using PELRIMEX.Comunication.Wrap;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;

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
            // 사용자 전용 DB 연결은 로그인 (DBOpen) 때 엽니다.
            mUserDB.Clear();
        }

        /// <summary>
        /// 설비의 검사 요청을 로그인한 리뷰PC 에 배정하여 RREQ 를 송신합니다. (System Type 1)
        /// SelectDispatching 의 순서대로 pSkipIP 를 제외하고 처음 찾은 리뷰PC 에 배정하며,
        /// 성공하면 0, 배정할 리뷰PC 가 없으면 ErrorCodes.NotFoundReviewPC 를 돌려줍니다.
        /// </summary>
        internal int DispatchingLock(Common pEqpUser, string pFtpAddr, string pMessage, string pSkipIP)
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

        /// <summary>
        /// 로그인한 사용자에게 검사할 셀 하나를 배정하여 RREQ 를 송신합니다. (System Type 2)
        /// 사용자를 기다리는 이전 셀이 먼저이고, 없으면 사용자의 배정 규칙에 맞는 다음 셀입니다.
        /// 배정하면 0, 배정할 셀이 없으면 ErrorCodes.NotFoundRule 을 돌려줍니다.
        /// </summary>
        internal int DispatchingLock(Common pUser, string pMessage)
        {
            DOBS.Framework.DB.MSSQL.Engine db = mUserDB.TryGetValue(pUser, out var own) ? own : Engine.Instance.DBManagement;
            lock (mLock)
            {
                DataTable dt = db.GetData(Queries.SelectOldWaitJudgeData(this, pUser.ID));
                if (dt.Rows.Count <= 0)
                {
                    dt.Dispose();
                    dt = db.GetData(Queries.SelectDispatching(this, pUser.ID));
                }
                using (dt)
                {
                    if (dt.Rows.Count <= 0)
                        return ErrorCodes.NotFoundRule;

                    DataRow cell = dt.Rows[0];
                    string path = cell["pathnname"].ToString();
                    var cluster = Engine.Instance.DFS_FTP_Info?.FirstOrDefault(_c => path.Contains(_c.Key)).Value;
                    string ftpPath = cluster?.Path == null ? string.Empty : $"{cluster.Value.Path}:{cluster.Value.Count}";
                    db.Execute(Queries.UpdateCurProduct(this, cell["uuid"].ToString(), ftpPath, "W", pUser.ID), 3);

                    pUser.isWorking = true;
                    pUser.Request("RREQ", string.Join(" ", new[] { "J_FILE_NAME", "IMG_CREATE_TIME", "CELL_ID", "UUID", "EQP_ID", "INSP_EQP_ID", "INSP_EQP_NM", "LOT_ID", "VISION_TYPE", "FLAG" }
                        .Select(_c => $"{_c}={Value(cell[_c.ToLower()].ToString())}")) + $" IMG_FILE={Value(ftpPath + path)}", Engine.Instance.S9F9_TimeoutInterval);
                    return 0;
                }
            }
        }

        /// <summary>빈칸이 있는 값은 [ ] 로 감쌉니다.</summary>
        private static string Value(string pValue) => pValue.Contains(" ") ? $"[{pValue}]" : pValue;

        /// <summary>
        /// 로그인한 사용자 전용 DB 연결을 엽니다. (SKIP.Processing2 와 같은 방법)
        /// </summary>
        internal void DBOpen(Common pUser)
        {
            var main = Engine.Instance.DBManagement;
            var db = new DOBS.Framework.DB.MSSQL.Engine { Address = main.Address, Address1 = main.Address1, Address2 = main.Address2, UserID = main.UserID, Password = main.Password, DBName = main.DBName };
            for (int count = 3; !db.IsOpen && count > 0; count--)
            {
                try
                {
                    db.Open(3000);
                }
                catch (Exception ex)
                {
                    Engine.Instance.Logger.ERROR(ex);
                    db.Address = db.Address == main.Address1 ? main.Address2 : main.Address1;
                }
            }
            if (db.IsOpen)
                mUserDB.AddOrUpdate(pUser, db, (_u, _old) => { _old.Close(); return db; });
        }

        /// <summary>
        /// 사용자 전용 DB 연결을 닫습니다. 연결이 없으면 아무 것도 하지 않습니다.
        /// </summary>
        internal void DBClose(Common pUser)
        {
            if (mUserDB.TryRemove(pUser, out var db))
                db.Close();
        }

        /// <summary>
        /// 배정을 취소하여 셀을 다시 배정 대기 상태로 돌립니다. 사용자가 주어지면 사용자도 작업 없음이 됩니다.
        /// </summary>
        internal int RestoreState(Common pUser, string pFileName, string pCreateTime, string pCellID, string pUUID)
        {
            if (pUser != null)
                pUser.isWorking = false;
            return Engine.Instance.DBManagement.Execute(Queries.UpdateCurProductStateNull(this, pFileName, pCreateTime, pCellID, pUUID), 3);
        }
    }
}
