/*
 * Handles a LINK message from a connection. It may save the last user and, on Main, update the
 * review PC row, then replies. The first LINK on a connection gets the user list, and on Main also
 * the equipment status list; later ones get their own fields echoed back. On the Review system, a
 * logged-in idle user is then passed to Dispatcher.Instance.DispatchingLock, unless the message
 * reports a job or hold in progress. Every failure path still replies with the echo.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class LINK : ICommon, IDisposable
    {
        private bool disposedValue;

        public LINK()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public void Processing(Common pUser, string pMessage)
        {
            // Found before the try because the catch blocks also echo with it; the message must
            // start with a five-character command and contain ' TIME='.
            int timeIndex = pMessage.IndexOf(" TIME=");
            try
            {
                pUser.Alive();

                // 2022-01-25 LastUser 정보 저장
                var sLastUser = ExternalMethods.Parsing(pMessage, "USER_ID");
                // Saved only when the message names a user and the connection already has an ID.
                if (sLastUser.Length > 0)
                {
                    if (pUser.ID.Length > 0)
                    {
                        Engine.Instance.DBManagement.Execute(Queries.UpdateUser(this, sLastUser), 3);
                    }
                }

                if (Engine.Instance.SystemType == (int)EquipmentType.Main)
                {
                    Engine.Instance.DBManagement.Execute(Queries.UpdateReviewPC(this, pUser.IP), 3);
                }

                var sUserList = string.Empty;

                // Bit 0 of CustomerValues marks that this connection already got the full reply,
                // and null counts as unset. It is set before the queries, so if they throw, later
                // LINKs still take the echo path.
                if (pUser.CustomerValues is null || ((int)pUser.CustomerValues & 1) == 0)
                {
                    pUser.CustomerValues = (int)(pUser.CustomerValues ?? 0) | (1 << 0);
                    using (var dt = Engine.Instance.DBManagement.GetData(Queries.SelectUserList(this, pUser.IP), 1))
                    {
                        if (dt != null)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // Joins the user_id values with commas, leaving no trailing comma.
                                sUserList += $"{(sUserList.Length > 0 ? "," : "")}{dt.Rows[i]["user_id"]}";
                            }
                        }
                    }
                    if (Engine.Instance.SystemType == (int)EquipmentType.Main)
                    {
                        var optEqp = string.Empty;
                        using (var dt = Engine.Instance?.DBManagement?.GetData(Queries.SelectEqpStatsNFtpAddr(this, pUser.IP), 0))
                        {
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    // Each row adds two entries: rows E1/Y and E2/N give
                                    // E1:Y,E1_NAS:…,E2:N,E2_NAS:…, with the NAS part taken from
                                    // FTPChecker.
                                    optEqp += $"{(i > 0 ? "," : "")}{dt.Rows[i]["eqp_id"]}:{dt.Rows[i]["state"]}";
                                    optEqp += $",{dt.Rows[i]["eqp_id"]}_NAS:{FTPChecker.Instance.GetState(dt.Rows[i]["eqp_id"].ToString(), dt.Rows[i]["ftp_path"].ToString())}";
                                }
                            }
                        }
                        pUser.Response($"LINK_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} REVIEWPC_NAME={pUser.Name} USER_LIST={sUserList} STATUS={optEqp} USER_ID={sLastUser}");
                    }
                    else
                    {
                        pUser.Response($"LINK_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} USER_LIST={sUserList} USER_ID={sLastUser}");
                    }
                }
                else
                {
                    // Echoes the text between the 'LINK ' prefix and ' TIME=': 'LINK TRNX_ID=7
                    // TIME=x' gives 'LINK_R TRNX_ID=7'.
                    pUser.Response("LINK_R " + pMessage.Substring(5, timeIndex - 5));
                }

                if (Engine.Instance.SystemType == (int)EquipmentType.Review)
                {

                    // Dispatches only when the connection has an ID, is not working, and its
                    // message has neither JOB_PROC nor HOLD_PROC set to 1; the reply above has
                    // already been sent.
                    if (pUser.ID.Length > 0 && pUser.isWorking == false
                        && ExternalMethods.Parsing(pMessage, "JOB_PROC") != "1" && ExternalMethods.Parsing(pMessage, "HOLD_PROC") != "1")
                    {
                        System.Threading.Thread.Sleep(100);
                        Dispatcher.Instance.DispatchingLock(pUser, pMessage);
                    }
                }

            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {e.Message}");
                pUser.Response("LINK_R " + pMessage.Substring(5, timeIndex - 5));
            }
            catch (Exception e)
            {

                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {e.Message}");
                pUser.Response("LINK_R " + pMessage.Substring(5, timeIndex - 5));
            }
        }
    }
}
