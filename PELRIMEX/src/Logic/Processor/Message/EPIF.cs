/*
 * Handles an EPIF request that adds, updates or deletes an equipment record, as chosen by TYPE.
 * TYPE 0 refuses an EQP_ID that is already registered (RTN_CD=9) and otherwise inserts, and TYPE 1
 * updates. Any other value deletes, and on the Main system first tells each linked review PC that
 * the status is '-'. The chosen query runs at one shared Execute call; after it, TYPE 2 on Main
 * also drops the dispatch records. On Main, a successful reply is followed by
 * FTPChecker.Instance.ReserveLoading.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class EPIF : ICommon, IDisposable
    {
        private bool disposedValue;

        public EPIF()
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
            string query;
            string type;
            string eqpId;
            string ftpPath;
            string memo;
            string user;
            try
            {
                pUser.Alive();
                query = string.Empty;
                // Only ACT_USER is trimmed; TYPE, EQP_ID, FTP_PATH and MEMO are used as parsed, so
                // TYPE must match exactly.
                type = ExternalMethods.Parsing(pMessage, "TYPE");
                eqpId = ExternalMethods.Parsing(pMessage, "EQP_ID");
                ftpPath = ExternalMethods.Parsing(pMessage, "FTP_PATH");
                memo = ExternalMethods.Parsing(pMessage, "MEMO");
                user = ExternalMethods.Parsing(pMessage, "ACT_USER").Trim();

                if (type == "0")
                {
                    var qrySelectEqp = Queries.ExistID(this, eqpId);
                    if (Engine.Instance.DBManagement.GetValue(qrySelectEqp, 0).Length > 0)
                    {
                        pUser.Response($"EPIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=9 ERR_DESC=['{eqpId}' has already been registered]");
                        // Returning here skips the insert, the success reply and ReserveLoading.
                        return;
                    }
                    query = Queries.Add(this, eqpId, ftpPath, user, pUser.IP, memo);
                }
                else if (type == "1")
                {
                    query = Queries.Update(this, eqpId, ftpPath, user, pUser.IP, memo);
                }
                else
                {
                    // Review PCs are notified only on the Main system; elsewhere the deletion goes
                    // straight to the queries.
                    if (Engine.Instance.SystemType == (int)EquipmentType.Main)
                    {
                        var qrySelectReviewPc = Queries.SelectReviewIP(this, eqpId);
                        using (var dtReviewPc = Engine.Instance?.DBManagement?.GetData(qrySelectReviewPc, 1))
                        {
                            if (dtReviewPc != null && dtReviewPc.Rows.Count > 0)
                            {
                                for (int i = 0; i < dtReviewPc.Rows.Count; i++)
                                {
                                    // A failure for one PC is logged with the full exception, and
                                    // the loop goes on to the next.
                                    try
                                    {
                                        if (Engine.Instance.JPCUsers.TryGetValue(dtReviewPc.Rows[i]["review_pc_ip"].ToString(), out Common common))
                                        {
                                            common.Request("ESTA", "STATUS=" + eqpId + ":-");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {e}");
                                    }
                                }
                            }
                        }
                    }
                    // The history row is written before the record is removed; the delete itself
                    // runs at the shared Execute below.
                    query = Queries.DeleteHist(this, eqpId, user, pUser.IP);
                    Engine.Instance.DBManagement.Execute(query, 3);

                    query = Queries.Delete(this, eqpId);
                }

                // Runs whichever query the TYPE branch built: insert, update or delete.
                Engine.Instance.DBManagement.Execute(query, 3);

                // This tests for the literal 2, so a delete sent with any other TYPE removes the
                // equipment but keeps its dispatch rows.
                if (type == "2" && Engine.Instance.SystemType == (int)EquipmentType.Main)
                {
                    query = Queries.DeleteDispatchHist(this, eqpId, user, pUser.IP);
                    Engine.Instance.DBManagement.Execute(query, 3);

                    query = Queries.DeleteDispatch(this, eqpId);
                    Engine.Instance.DBManagement.Execute(query, 3);
                }

                pUser.Response("EPIF_R RTN_CD=0 TRNX_ID=" + ExternalMethods.Parsing(pMessage, "TRNX_ID"));

                // Runs after the reply, so the client is answered before ReserveLoading is called.
                if (Engine.Instance.SystemType == (int)EquipmentType.Main)
                {
                    FTPChecker.Instance.ReserveLoading();
                }
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {e.Message}");
                pUser.Response($"EPIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=2 ERR_DESC=[{e.Message}]");
            }
            catch (Exception e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {e.Message}");
                // RTN_CD=3 covers any failure that is not a database error, including parsing
                // errors.
                pUser.Response($"EPIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=3 ERR_DESC=[{e.Message}]");
            }
        }
    }
}
