/*
 * Handles a CADM request by checking an administrator's credentials against the database and
 * replying with a CADM_R line. The USER_ID field and the decrypted USER_PW field go into one
 * CheckAdmin query, and its first value picks the return code. Database errors reply with RTN_CD=2
 * and any other exception with RTN_CD=3, each echoing TRNX_ID.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System;
using System.Data;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class CADM : ICommon, IDisposable
    {
        private bool disposedValue;

        public CADM()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only sets the flag, since no resources are held, so repeated calls do nothing
            // further.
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
                // Called first, so it runs even if parsing or the query throws later.
                pUser.Alive();

                var id = ExternalMethods.Parsing(pMessage, "USER_ID").Trim();
                var pw = ExternalMethods.Decrypt(ExternalMethods.Parsing(pMessage, "USER_PW").Trim());

                // The result is read as text: empty means no matching account, a negative number a
                // wrong password, above 1 no admin rights, and 0 or 1 success.
                var authCheck = Engine.Instance.DBManagement.GetValue(Queries.CheckAdmin(this, id, pw), 0);

                if (authCheck.Length <= 0)
                {
                    pUser.Response($"CADM_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=1 ERR_DESC=[ID does not exist]");
                }
                else if (ExternalMethods.Int32(authCheck) < 0)
                {
                    pUser.Response($"CADM_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=2 ERR_DESC=[Password is incorrect]");
                }
                else if (ExternalMethods.Int32(authCheck) > 1)
                {
                    pUser.Response($"CADM_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=2 ERR_DESC=['{id}' ID has no authority.]");
                }
                else
                {
                    // Unlike the error replies, RTN_CD comes before TRNX_ID here.
                    pUser.Response($"CADM_R RTN_CD=0 TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")}");
                }
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {e.Message}");
                pUser.Response($"CADM_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=2 ERR_DESC=[{e.Message}]");
            }
            catch (Exception e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {e.Message}");
                pUser.Response($"CADM_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=3 ERR_DESC=[{e.Message}]");
            }
        }
    }
}
