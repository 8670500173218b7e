/*
 * Marks a job file on a piece of equipment as skipped and replies with a SKIP_R line. Both
 * handlers first check that USER_ID exists, then read the work's completion state. A skip is
 * recorded only when that state allows it; otherwise they reply RTN_CD=1, with Korean text under
 * the ko-kr culture and English text otherwise. Processing uses the shared database connection and
 * writes skip data plus a history row. Processing2 opens its own connection with address failover,
 * writes a product history, updates the current product, and closes the connection in finally.
 */
using PELRIMEX.Comunication.Wrap;
using System;
using System.Data.SqlClient;
using System.Globalization;
using DOBS.Framework.DB.MSSQL;

namespace PELRIMEX.Logic.Processor.Message.SPC
{
    internal class SKIP : ICommon, IDisposable
    {
        #region IDisposable Support
        private bool disposedValue;

        public SKIP()
        {
        }

        /// <summary>
        /// The flag only makes a repeated Dispose call do nothing; nothing else is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // 삭제할 수 있는 패턴을 올바르게 구현하기 위해 추가된 코드입니다.
        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 위의 Dispose(bool disposing)에 정리 코드를 입력하세요.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public void Processing(Common pUser, string pMessage)
        {
            // The reply echoes everything between the 5-character prefix "SKIP " and " TIME=".
            int idx = pMessage.IndexOf(" TIME=");
            try
            {
                pUser.Alive();
                string id = ExternalMethods.Parsing(pMessage, "USER_ID");
                // An empty result from the ExistID lookup means the ID is unknown, and the reply
                // quotes the ID back to the client.
                if (Engine.Instance.DBManagement.GetValue(Queries.ExistID(this, id), 1).Length <= 0)
                {
                    pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[The '" + id + "' ID does not exist.]");
                    return;
                }

                string j_file_name = ExternalMethods.Parsing(pMessage, "J_FILE_NAME");
                string flag = ExternalMethods.Parsing(pMessage, "FLAG");
                string eqp_id = ExternalMethods.Parsing(pMessage, "EQP_ID");

                // The completion value decides the branch. Empty or "0" allows the skip, "Y" means
                // the report is complete, and any other non-empty value is reported as still
                // waiting.
                string done = Engine.Instance.DBManagement.GetValue(Queries.SelectCompleteWork(this, j_file_name, flag, eqp_id));
                if (done.Length <= 0 || done == "0")
                {
                    Engine.Instance.DBManagement.Execute(Queries.InsertSkipData(this, id, j_file_name, eqp_id, flag), 3);
                    // Success is sent after the skip data is stored but before the history insert,
                    // so a history failure cannot change the reply.
                    pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=0 ERR_DESC=[]");
                    try
                    {
                        // The history insert has its own try block. A failure there is only logged
                        // with the full exception text and never reaches the outer handlers.
                        Engine.Instance.DBManagement.Execute(Queries.InsertSkipHist(this, id, j_file_name, eqp_id, flag), 3);
                    }
                    catch (Exception ex2)
                    {
                        Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SKIP.InsertSkipHist {ex2}");
                    }
                }
                else
                {
                    if (done != "Y")
                    {
                        // The culture name is lowercased so "ko-KR" matches; every other culture
                        // gets the English text.
                        if (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower() == "ko-kr")
                        {
                            pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[SPC+로 보고 대기중이라 SKIP 설정을 할 수 없습니다.]");
                        }
                        else
                        {
                            pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[SPC+ report waiting, so skip setting is not possible.]");
                        }
                    }
                    else if (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower() == "ko-kr")
                    {
                        pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[SPC+로 보고 완료하여 SKIP 설정을 할 수 없습니다.]");
                    }
                    else
                    {
                        pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[Report completed at SPC+. SKIP cannot be set.]");
                    }
                }
            }
            catch (System.Data.SqlClient.SqlException exsql)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {exsql.Message}");
                pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[" + exsql.Message + "]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[" + ex.Message + "]");
            }
        }

        public void Processing2(Common pUser, string pMessage)
        {
            int idx = pMessage.IndexOf(" TIME=");
            // A separate engine instance gives this request its own connection, which the finally
            // block closes and the using block then disposes.
            using (var db = new DOBS.Framework.DB.MSSQL.Engine())
            {
                try
                {
                    pUser.Alive();
                    string id = ExternalMethods.Parsing(pMessage, "USER_ID");
                    // The ID check still goes through the shared connection, so an early return
                    // here happens before any open attempt on db.
                    if (Engine.Instance.DBManagement.GetValue(Queries.ExistID(this, id), 1).Length <= 0)
                    {
                        pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[The '" + id + "' ID does not exist.]");
                        return;
                    }

                    string j_file_name = ExternalMethods.Parsing(pMessage, "J_FILE_NAME");
                    string flag = ExternalMethods.Parsing(pMessage, "FLAG");
                    string eqp_id = ExternalMethods.Parsing(pMessage, "EQP_ID");

                    #region [DATABASE CONNECT/OPEN]
                    // Connection settings are copied from the shared manager, and db.Address
                    // starts from the shared Address.
                    db.Address = Engine.Instance.DBManagement.Address;
                    db.Address1 = Engine.Instance.DBManagement.Address1;
                    db.Address2 = Engine.Instance.DBManagement.Address2;
                    db.Password = Engine.Instance.DBManagement.Password;
                    db.UserID = Engine.Instance.DBManagement.UserID;
                    db.Password = Engine.Instance.DBManagement.Password;
                    db.DBName = Engine.Instance.DBManagement.DBName;
                    // OPEN
                    int cnt = 3;
                    // Each failed Open decrements cnt. The first three failures take cnt to 2, 1
                    // and 0, and from 0 onward each failure also swaps the address. The loop stops
                    // once cnt reaches -3, so there are at most six attempts: three on the
                    // starting address, then three alternating.
                    while (!db.IsOpen && cnt > -3)
                    {
                        try
                        {
                            db.Open(3000);
                        }
                        catch (Exception ex)
                        {
                            Engine.Instance.Logger.ERROR(ex);
                            if (--cnt <= 0)
                            {
                                // If the current address is Address1, the next attempt uses
                                // Address2; any other address, including the starting one,
                                // switches to Address1.
                                if (db.Address == Engine.Instance.DBManagement.Address1)
                                {
                                    db.Address = Engine.Instance.DBManagement.Address2;
                                }
                                else
                                {
                                    db.Address = Engine.Instance.DBManagement.Address1;
                                }
                                System.Threading.Thread.Sleep(10);
                            }
                        }
                    }
                    // If every attempt failed, the client gets a database-problem reply, and
                    // finally still closes db.
                    if (!db.IsOpen)
                    {
                        if (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower() == "ko-kr")
                        {
                            pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[데이터베이스 연결에 문제가 발생하였습니다]");
                        }
                        else
                        {
                            pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[Database problem]");
                        }

                        return;
                    }
                    #endregion [DATABASE CONNECT/OPEN]

                    // 수행이 안된 자료
                    if (db.GetValue(Queries.SelectCompleteWork(this, j_file_name, flag, eqp_id)).Length <= 0)
                    {
                        // Here only an empty completion value allows the skip, whereas Processing
                        // also accepts "0". The history row is written before the current product
                        // is updated.
                        db.Execute(Queries.InsertSkipProductHist(this, id, j_file_name, flag, eqp_id, "K"));
                        // The update's affected-row count decides the reply: zero rows is reported
                        // as already completed in SPC+.
                        if (db.Execute(Queries.UpdateCurProduct(this, id, j_file_name, flag, eqp_id, "K")) > 0)
                        {
                            pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=0 ERR_DESC=[]");
                        }
                        else
                        {
                            if (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower() == "ko-kr")
                            {
                                pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[SPC+로 보고가 완료되어 SKIP 설정을 할 수 없습니다.]");
                            }
                            else
                            {
                                pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[The report has been completed in SPC+ and cannot be put on skip.]");
                            }
                        }
                    }
                    else
                    {
                        // Any non-empty completion value lands here and is reported as still
                        // waiting.
                        if (System.Globalization.CultureInfo.CurrentCulture.Name.ToLower() == "ko-kr")
                        {
                            pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[SPC+로 보고 대기중이라 SKIP 설정을 할 수 없습니다.]");
                        }
                        else
                        {
                            pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[SPC+ report waiting, so skip setting is not possible.]");
                        }
                    }
                }
                catch (SqlException exsql)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {exsql.Message}");
                    pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=0 ERR_DESC=[" + exsql.Message + "]");// 0이면 SPC를 강제 재기동 시키기 때문에 일단 무조건 0으로 Response 합니다...
                }
                catch (Exception ex)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                    pUser.Response("SKIP_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=0 ERR_DESC=[" + ex.Message + "]");// 0이면 SPC를 강제 재기동 시키기 때문에 일단 무조건 0으로 Response 합니다...
                }
                finally
                {
                    // Close runs on every path, including the early returns and a failed open,
                    // before the using block disposes db.
                    db.Close();
                }
            }
        }
    }
}
