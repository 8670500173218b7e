/*
 * Handles a DSIF request that changes which entries are linked to one piece of equipment, named by
 * EQP_ID. Entries in RM_RPC are unlinked in the database, and any of them found in
 * Engine.Instance.JPCUsers are told the equipment status is '-'. Entries in AD_RPC are told its
 * current connection and NAS state, and then linked in the database. Removal runs before addition,
 * and both record ACT_USER and the sender's IP as history. The reply is RTN_CD=0 unless the
 * database or parsing throws.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class DSIF : ICommon, IDisposable
    {
        private bool disposedValue;

        public DSIF()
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
            try
            {
                pUser.Alive();
                string sUser_IP = pUser.IP;

                string sEqpID = ExternalMethods.Parsing(pMessage, "EQP_ID").Trim();
                string optRemoveRPC = ExternalMethods.Parsing(pMessage, "RM_RPC").Trim();
                string optAddRPC = ExternalMethods.Parsing(pMessage, "AD_RPC").Trim();
                string optUser = ExternalMethods.Parsing(pMessage, "ACT_USER").Trim();

                // An empty RM_RPC skips removal entirely; the history row is written before the
                // link rows are deleted.
                if (optRemoveRPC.Length > 0)
                {
                    var query = Queries.DeleteHist(this, sEqpID, optRemoveRPC, optUser, sUser_IP);
                    Engine.Instance.DBManagement.Execute(query, 3);

                    query = Queries.Delete(this, sEqpID, optRemoveRPC);
                    Engine.Instance.DBManagement.Execute(query, 3);

                    // The queries get the list as sent, but the lookup needs bare keys, so quotes
                    // are stripped: 'A','B' becomes A and B.
                    string[] arr = optRemoveRPC.Replace("'", "").Split(',');
                    for (int j = 0; j < arr.Length; j++)
                    {
                        // Each notification is guarded on its own, so one failing client stops
                        // neither the others nor the final reply.
                        try
                        {
                            if (Engine.Instance.JPCUsers.TryGetValue(arr[j], out var common))
                            {
                                common.Request("ESTA", "STATUS=" + sEqpID + ":-," + sEqpID + "_NAS:-");
                            }
                        }
                        catch (Exception) { }
                    }
                }
                if (optAddRPC.Length > 0)
                {
                    // Split as sent, without stripping quotes, and the same array is passed to
                    // Queries.Add.
                    string[] arr = optAddRPC.Split(',');
                    // Y when the equipment currently has an entry in Engine.Instance.Requestors,
                    // otherwise N.
                    string optConnected = "N";
                    if (Engine.Instance.Requestors.TryGetValue(sEqpID, out _))
                    {
                        optConnected = "Y";
                    }
                    for (int j = 0; j < arr.Length; j++)
                    {
                        try
                        {
                            if (Engine.Instance.JPCUsers.TryGetValue(arr[j], out var common))
                            {
                                // Clients are notified before the links are inserted, so a later
                                // database failure still leaves them having seen this status.
                                common.Request("ESTA", "STATUS=" + sEqpID + ":" + optConnected + "," + sEqpID + "_NAS:" + FTPChecker.Instance.GetState(sEqpID));
                            }
                        }
                        catch (Exception) { }
                    }
                    var query = Queries.Add(this, sEqpID, arr, optUser, sUser_IP);
                    Engine.Instance.DBManagement.Execute(query, 3);
                }
                pUser.Response("DSIF_R RTN_CD=0 TRNX_ID=" + ExternalMethods.Parsing(pMessage, "TRNX_ID"));
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {e.Message}");
                pUser.Response($"DSIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=2 ERR_DESC=[{e.Message}]");
            }
            catch (Exception e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {e.Message}");
                pUser.Response($"DSIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=3 ERR_DESC=[{e.Message}]");
            }
        }
    }
}
