/*
 * Handles REND, the end-of-review report, in two modes chosen by SystemType. With SystemType 1 it
 * records the product's result history, deletes the product row and forwards the result to the
 * equipment connection found in Requestors by EQP_ID. It then replies REND_R with RTN_CD 0 when
 * forwarded, or 1 when that equipment is not connected. Otherwise it replies first, then runs the
 * endwork stored procedure, retrying up to three times on SqlException. Finally it either
 * dispatches the next job or leaves the connection marked as working.
 */
using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class REND : ICommon, IDisposable
    {
        private bool disposedValue;

        public REND()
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

        /// <summary>
        /// Doubles single quotes so a value can sit inside a SQL string literal; for example, a'b
        /// becomes a''b, and null becomes an empty string.
        /// </summary>
        private static string Quote(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        public void Processing(Common pUser, string pMessage)
        {
            // PRODUCT_JDG and END_CD are parsed before the branch because both modes use them.
            string productJudge = ExternalMethods.Parsing(pMessage, "PRODUCT_JDG");
            string endcd = ExternalMethods.Parsing(pMessage, "END_CD");
            if (Engine.Instance.SystemType == 1)
            {
                string lotID = ExternalMethods.Parsing(pMessage, "LOT_ID");
                string trayID = ExternalMethods.Parsing(pMessage, "TRAY_ID");
                string productID = ExternalMethods.Parsing(pMessage, "PRODUCT_ID");

                try
                {
                    // Without a prior LOGN, nothing is recorded or forwarded and no reply is sent.
                    if (pUser.ID.Length <= 0)
                    {
                        Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] No LOGN recv and REND send.");
                        return;
                    }

                    pUser.Alive();

                    string locID = ExternalMethods.Parsing(pMessage, "LOC_ID");
                    string eqpID = ExternalMethods.Parsing(pMessage, "EQP_ID");

                    // These positions cut the text forwarded to the equipment, from "EQP_ID=" up
                    // to but not including " FTP_ADDR=". For example, "...EQP_ID=E1 CODE=2
                    // FTP_ADDR=x" forwards "EQP_ID=E1 CODE=2".
                    int eqpStart = pMessage.IndexOf("EQP_ID=");
                    int eqpEnd = pMessage.IndexOf(" FTP_ADDR=");

                    // END_CD is converted with ExternalMethods.Int32, and the whole raw message is
                    // stored with the history row. The history insert and product delete run
                    // before the Requestors lookup, so even an RTN_CD 1 reply follows a completed
                    // delete.
                    Engine.Instance.DBManagement.Execute(Queries.InsertProductHist(this,
                        lotID,
                        trayID,
                        productID,
                        productJudge,
                        ExternalMethods.Int32(endcd),
                        pUser.ID,
                        pMessage));

                    Engine.Instance.DBManagement.Execute(Queries.DeleteProduct(this,
                        lotID,
                        trayID,
                        productID));

                    if (Engine.Instance.Requestors.TryGetValue(eqpID, out Common user))
                    {
                        // An empty END_CD selects the arguments 6, 25, and any other value selects
                        // 6, 75. Both send the reviewer name, IP and ID plus LOT_ID and TRAY_ID,
                        // using S9F9_TimeoutInterval as the timeout.
                        if (endcd.Length <= 0)
                            user.Request(6, 25, locID, $"{pMessage.Substring(eqpStart, eqpEnd - eqpStart)} REVIEWPC_NAME={pUser.Name} REVIEWPC_IP={pUser.IP} REVIEWER_ID={pUser.ID} " + $"LOT_ID={lotID} TRAY_ID={trayID}",
                                Engine.Instance.S9F9_TimeoutInterval);
                        else
                            user.Request(6, 75, locID, $"{pMessage.Substring(eqpStart, eqpEnd - eqpStart)} REVIEWPC_NAME={pUser.Name} REVIEWPC_IP={pUser.IP} REVIEWER_ID={pUser.ID} " + $"LOT_ID={lotID} TRAY_ID={trayID}",
                                Engine.Instance.S9F9_TimeoutInterval);

                        int index = pMessage.IndexOf(" TIME=");
                        // Here RTN_CD comes before the echoed fields and no ERR_DESC is appended.
                        pUser.Response("REND_R RTN_CD=0 " + pMessage.Substring(5, index - 5));
                    }
                    else
                    {
                        Engine.Instance?.Logger?.ERROR($"{eqpID} Facility connection does not exist. Failed to send test results.");
                        int index = pMessage.IndexOf(" TIME=");
                        pUser.Response("REND_R RTN_CD=1 " + pMessage.Substring(5, index - 5));
                    }
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] '{productID}' SqlException - {ex.Message}");
                    pUser.Response("REND_R RTN_CD=2 " + pMessage.Substring(5, pMessage.IndexOf(" TIME=") - 5) + $" ERR_DESC=[{ex.Message}]");
                }
                catch (Exception ex)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] '{productID}' - {ex.Message}");
                    pUser.Response("REND_R RTN_CD=3 " + pMessage.Substring(5, pMessage.IndexOf(" TIME=") - 5) + $" ERR_DESC=[{ex.Message}]");
                }
            }
            else
            {
                // Cleared at once; it is set back to true below only for held or re-judged items.
                pUser.isWorking = false;

                string jobFileName = ExternalMethods.Parsing(pMessage, "J_FILE_NAME");
                string imgCreateTime = ExternalMethods.Parsing(pMessage, "IMG_CREATE_TIME");
                string cellID = ExternalMethods.Parsing(pMessage, "CELL_ID");
                string uuid = ExternalMethods.Parsing(pMessage, "UUID");
                string imgFile = ExternalMethods.Parsing(pMessage, "IMG_FILE");
                string ngCode = ExternalMethods.Parsing(pMessage, "NG_CD");
                string inspCause = ExternalMethods.Parsing(pMessage, "INSP_CAUSE");
                string isHold = ExternalMethods.Parsing(pMessage, "IS_HOLD");
                string reJudge = ExternalMethods.Parsing(pMessage, "RE_JUDGE");
                string imgPath = string.Empty;
                // The image path keeps the text before the first slash, so "D1/a.jpg" gives "D1";
                // without a slash it stays empty.
                if (imgFile.IndexOf("/") >= 0)
                {
                    imgPath = imgFile.Substring(0, imgFile.IndexOf("/"));
                }

                // Attempt budget for the loop below, which allows at most three tries while
                // SqlException repeats.
                int count = 3;

                // 리뷰PC 큐 배정 해제 메시지 응신
                try
                {
                    // The reply goes out before the database work, so the client gets RTN_CD 0
                    // even if endwork later fails. A failure to send is only logged.
                    int index = pMessage.IndexOf(" TIME=");
                    pUser.Response("REND_R RTN_CD=0 " + pMessage.Substring(5, index - 5));
                }
                catch (Exception ex)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] '{cellID}' - {ex.Message}");
                }

                while (true)
                {
                    try
                    {
                        pUser.Alive();

                        // 리뷰대기큐 비우기
                        if (endcd.Length <= 0 || !int.TryParse(endcd, out _)) endcd = "0";
                        // END_CD is forced to "0" when it is empty or not an integer, so the only
                        // unquoted argument is always text that parses as an int. Every other
                        // value passes through Quote.
                        Engine.Instance.DBManagement.Execute(@$"exec dbo.endwork '{Quote(pUser.ID)}', '{Quote(uuid)}', '{Quote(productJudge)}', {endcd}, '{Quote(ngCode)}', '{Quote(inspCause)}', '{Quote(imgPath)}'");

                        // IS_HOLD empty or "0", with RE_JUDGE not "1", dispatches the next job. A
                        // hold, or RE_JUDGE of "1", instead marks the connection as working.
                        if (isHold.Length <= 0 || isHold == "0")
                        {
                            if (reJudge.Length <= 0 || reJudge != "1")
                            {
                                // 자동 제품 할당 처리
                                Processor.Dispatcher.Instance.DispatchingLock(pUser, pMessage);
                            }
                            else
                            {
                                pUser.isWorking = true;
                            }
                        }
                        else
                        {
                            pUser.isWorking = true;
                        }

                        break;
                    }
                    catch (System.Data.SqlClient.SqlException ex)
                    {
                        // A SqlException falls through to the retry count, so with count 3 the
                        // body runs at most three times, with 1 ms pauses between tries. Any other
                        // exception ends the loop at once.
                        Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] '{cellID}' SqlException - {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] '{cellID}' - {ex.Message}");
                        break;
                    }
                    count--;
                    if (count <= 0)
                        break;
                    else
                        System.Threading.Thread.Sleep(1);
                }
            }
        }
    }
}
