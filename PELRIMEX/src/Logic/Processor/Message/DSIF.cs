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

                string sPCName = ExternalMethods.Parsing(pMessage, "EQP_ID").Trim();
                string optReviewPC = ExternalMethods.Parsing(pMessage, "RM_RPC").Trim();
                string optAdmin = ExternalMethods.Parsing(pMessage, "AD_RPC").Trim();
                string optUser = ExternalMethods.Parsing(pMessage, "ACT_USER").Trim();

                if (optReviewPC.Length > 0)
                {
                    var Query = Queries.DeleteHist(this, sPCName, optReviewPC, optUser, sUser_IP);
                    Engine.Instance.DBManagement.Execute(Query, 3);

                    Query = Queries.Delete(this, sPCName, optReviewPC);
                    Engine.Instance.DBManagement.Execute(Query, 3);

                    string[] arr = optReviewPC.Replace("'", "").Split(',');
                    for (int j = 0; j < arr.Length; j++)
                    {
                        try
                        {
                            if (Engine.Instance.JPCUsers.TryGetValue(arr[j], out var common))
                            {
                                common.Request("ESTA", "STATUS=" + sPCName + ":-," + sPCName + "_NAS:-");
                            }
                        }
                        catch (Exception) { }
                    }
                }
                if (optAdmin.Length > 0)
                {
                    string[] arr = optAdmin.Split(',');
                    string optCnmac = "N";
                    if (Engine.Instance.Requestors.TryGetValue(sPCName, out var common2))
                    {
                        optCnmac = "Y";
                    }
                    for (int j = 0; j < arr.Length; j++)
                    {
                        try
                        {
                            if (Engine.Instance.JPCUsers.TryGetValue(arr[j], out var common3))
                            {
                                common3.Request("ESTA", "STATUS=" + sPCName + ":" + optCnmac + "," + sPCName + "_NAS:" + FTPChecker.Instance.GetState(sPCName));
                            }
                        }
                        catch (Exception) { }
                    }
                    var Query = Queries.Add(this, sPCName, arr, optUser, sUser_IP);
                    Engine.Instance.DBManagement.Execute(Query, 3);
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
