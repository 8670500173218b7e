/*
 * Handles a LOGN login request from a client connection. It checks USER_ID against the database,
 * rejects the login if another entry in JPCUsers already carries that ID, then binds the ID to the
 * connection and records the login. Every reply is a LOGN_R line that echoes the request fields
 * between the command and TIME=. RTN_CD is 0 on success, 1 for an unknown ID, 9 for a duplicate
 * connection, 2 for a SqlException and 3 for any other exception. With SystemType 1 the reply also
 * carries a per-equipment STATUS list; otherwise the equipment list is stored or restored, an SPC
 * login report is queued and dispatching may start.
 */
using PELRIMEX.Comunication.Wrap;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class LOGN : ICommon, IDisposable
    {
        /// <summary>
        /// Only guards Dispose(bool) so the flag flips once; the class holds nothing to release.
        /// </summary>
        private bool disposedValue;

        public LOGN()
        { }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Processing(Common pUser, string pMessage)
        {
            // Marks where the echoed fields end. For "LOGN USER_ID=A1 TIME=10:00" it is 15, so
            // Substring(5, 10) yields "USER_ID=A1", skipping the four-letter command and its
            // space. It is computed before the try block so the catch replies can reuse it.
            int index = pMessage.IndexOf(" TIME=");
            try
            {
                string id = ExternalMethods.Parsing(pMessage, "USER_ID");

                // ID 존재 여부 검사
                if (Engine.Instance.DBManagement.GetValue(Queries.ExistID(this, id)).Length <= 0)
                {
                    pUser.Response($"LOGN_R {pMessage.Substring(5, index - 5)} RTN_CD=1 ERR_DESC=[The '{id}' ID does not exist.]");
                    return;
                }

                // 중복 접속 검사
                string connectError = string.Empty;
                // Scans every registered connection and stops at the first whose ID already equals
                // the requested one. The error text names that entry's key, and also its Name when
                // SystemType is 1.
                foreach (var item in Engine.Instance.JPCUsers)
                {
                    if (item.Value.ID == id)
                    {
                        if (Engine.Instance.SystemType == 1) connectError = $"'{id}' is already connected with {item.Value.Name} '{item.Key}'";
                        else connectError = $"'{id}' is already connected with '{item.Key}'";
                        break;
                    }
                }

                // Liveness is refreshed even when the login is about to be refused as a duplicate,
                // but not when the ID is unknown.
                pUser.Alive();

                if (connectError.Length > 0)
                {
                    pUser.Response($"LOGN_R {pMessage.Substring(5, index - 5)} RTN_CD=9 ERR_DESC=[{connectError}]");
                    return;
                }

                // The ID is bound only after both checks pass. LOGR, RBGN and REND treat an empty
                // ID as "no LOGN yet".
                pUser.ID = id;

                if (Engine.Instance.SystemType == 1)
                {
                    Engine.Instance.RaiseEventUserState(pUser, true);
                    // With SystemType 1, the state event and UpdateUserN (keyed on the IP) run
                    // before the general user update and history insert below.
                    Engine.Instance.DBManagement.Execute(Queries.UpdateUserN(this, pUser.IP));
                }

                Engine.Instance.DBManagement.Execute(Queries.UpdateUser(this, id, pUser.IP));
                Engine.Instance.DBManagement.Execute(Queries.InsertUserHist(this, pUser.IP, id));

                if (Engine.Instance.SystemType == 1)
                {
                    // 리뷰PC socket 및 nas 연결 상태 응답 송신
                    // ex) LOGN_R LOT_ID=SDJWM86251 TIME=HH:MM:SS.MS RTN_CD=0 ERR_DESC=[] STATUS=EQ_NAME1:1,EQ_NAME1_NAS:1,EQ_NAME2:1,EQ_NAME2_NAS:0,EQ_NAME3:1,EQ_NAME3_NAS:0
                    string status = string.Empty;
                    // Each row adds two entries: the equipment state and an FTP check result. For
                    // example, rows E1/1 and E2/0 give "E1:1,E1_NAS:<state>,E2:0,E2_NAS:<state>".
                    // A null or empty table leaves STATUS empty.
                    using (var dt = Engine.Instance?.DBManagement?.GetData(Queries.SelectEqpStatsNFtpAddr(this, pUser.IP)))
                    {
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            for (int n = 0; n < dt.Rows.Count; n++)
                            {
                                status += $"{(n > 0?",":"")}{dt.Rows[n]["eqp_id"]}:{dt.Rows[n]["state"]}";
                                status += $",{dt.Rows[n]["eqp_id"]}_NAS:{FTPChecker.Instance.GetState(dt.Rows[n]["eqp_id"].ToString(), dt.Rows[n]["ftp_path"].ToString())}";
                            }
                        }
                    }
                    pUser.Response("LOGN_R " + pMessage.Substring(5, index - 5) + " RTN_CD=0 ERR_DESC=[] " + $"STATUS={status}");
                }
                else
                {
                    // 리뷰PC 고유 특성 값
                    string jobProc = ExternalMethods.Parsing(pMessage, "JOB_PROC");
                    string holdProc = ExternalMethods.Parsing(pMessage, "HOLD_PROC");
                    string eqp_list = ExternalMethods.Parsing(pMessage, "EQP_LIST");

                    // A non-empty EQP_LIST replaces the connection's list and the stored dispatch
                    // rules, deleting the old rules before inserting the new ones. Without one,
                    // rules are loaded only if the connection has no list yet, joined as
                    // file:equipment:flag entries separated by commas. The state event fires in
                    // both cases, even when no rules are found, but not when an existing list is
                    // kept.
                    if (eqp_list.Length > 0)
                    {
                        pUser.EqpList = eqp_list;
                        Engine.Instance.RaiseEventUserState(pUser, true);
                        Engine.Instance.DBManagement.Execute(Queries.DeleteUserDispatchRule(this, id));
                        Engine.Instance.DBManagement.Execute(Queries.InsertUserDispatchRule(this, id, eqp_list));
                    }
                    else if (pUser.EqpList.Length <= 0)
                    {
                        using (var dt = Engine.Instance.DBManagement.GetData(Queries.SelectUserDispatchRule(this, id)))
                        {
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                pUser.EqpList = string.Join(",", dt.Select().Select(_r => $"{_r["j_file_name"]}:{_r["insp_eqp_id"]}:{_r["flag"]}"));
                            }
                            Engine.Instance.RaiseEventUserState(pUser, true);
                        }
                    }

                    pUser.Response("LOGN_R " + pMessage.Substring(5, index - 5) + " RTN_CD=0 ERR_DESC=[]");

                    // 리뷰PC 로그인 시 SPC에 로그인 리포트
                    Task.Run(() => {
                        // Runs on a pool thread without being awaited, so its exceptions never
                        // reach the handlers below.
                        Processor.SPCManagement.Instance.SendType1(pUser.ID, DateTime.Now);
                    });

                    // DB 설정 가공 프로그램 전송
                    Processor.Dispatcher.Instance.DBOpen(pUser);

                    // 리뷰대기큐 순환시키면서 작업할당
                    if (eqp_list.Length > 0 || (jobProc != "1" && holdProc != "1"))
                    {
                        // Dispatching starts when a new EQP_LIST was sent or when neither JOB_PROC
                        // nor HOLD_PROC is "1". The thread pauses 500 ms before DispatchingLock
                        // receives the connection and the raw message.
                        System.Threading.Thread.Sleep(500);
                        Processor.Dispatcher.Instance.DispatchingLock(pUser, pMessage);
                    }
                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {ex.Message}");
                pUser.Response($"LOGN_R {pMessage.Substring(5, index - 5)} RTN_CD=2 ERR_DESC=[{ex.Message}]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response($"LOGN_R {pMessage.Substring(5, index - 5)} RTN_CD=3 ERR_DESC=[{ex.Message}]");
            }
        }
    }
}
