/*
 * Adds, edits or deletes a user account, with TYPE "1", "2" or "3" choosing the action. Any other
 * TYPE is answered with RTN_CD=1 and nothing is written. A non-empty USER_PW is decrypted with
 * ExternalMethods.Decrypt before it reaches the query, and the trimmed ACT_USER is passed as the
 * acting user. A success reply echoes the request from its sixth character up to " TIME=". A
 * SqlException answers with RTN_CD 2 and any other error with 3, both carrying TRNX_ID.
 */
using PELRIMEX.Comunication.Wrap;
using System.Data.SqlClient;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class USER : ICommon
    {
        #region << IDisposable Implementation >>

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                #region Releasing Managed Object

                if (disposing)
                {
                }

                #endregion Releasing Managed Object

                #region Release Unmanaged

                #endregion Release Unmanaged

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion << IDisposable Implementation >>

        #region << Interfaces >>

        public void Processing(Common pUser, string pMessage)
        {
            // Located before the try block; the success reply uses it to cut the echoed part of
            // the request.
            var index = pMessage.IndexOf(" TIME=");

            try
            {
                // 생존 시간 갱신
                pUser.Alive();

                Queries.QueryStruct lQry = null;

                string lID = ExternalMethods.Parsing(pMessage, "USER_ID");
                string lPw = ExternalMethods.Parsing(pMessage, "USER_PW");

                // An empty password skips Decrypt and stays empty, so an edit without USER_PW
                // passes an empty string to UpdateUser.
                if (lPw.Length > 0)
                    lPw = ExternalMethods.Decrypt(lPw);

                string lUserID = ExternalMethods.Parsing(pMessage, "ACT_USER").Trim();

                string lType = ExternalMethods.Parsing(pMessage, "TYPE");

                // Add and edit read the same profile fields: USER_NAME, DEPART, GROUP and MEMO.
                if (lType == "1")       // add
                {
                    lQry = Queries.InsertUser(this, lID, lPw,
                        ExternalMethods.Parsing(pMessage, "USER_NAME"), ExternalMethods.Parsing(pMessage, "DEPART"), ExternalMethods.Parsing(pMessage, "GROUP"),
                        ExternalMethods.Parsing(pMessage, "MEMO"), lUserID);

                }
                else if (lType == "2")  // edit
                {
                    lQry = Queries.UpdateUser(this, lID, lPw,
                        ExternalMethods.Parsing(pMessage, "USER_NAME"), ExternalMethods.Parsing(pMessage, "DEPART"), ExternalMethods.Parsing(pMessage, "GROUP"),
                        ExternalMethods.Parsing(pMessage, "MEMO"), lUserID);
                }
                else if (lType == "3")  // delete
                {
                    // Delete needs only the target user ID and the acting user.
                    lQry = Queries.DeleteUser(this, lID, lUserID);
                }
                else
                {
                    pUser.Response($"USER_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=1 ERR_DESC=[Unknown parameters.]");
                    return;
                }

                Engine.Instance.DBManagement.Execute(lQry);

                // Substring(5, index-5) takes the same span as the [5..index] range; for example,
                // "USER TRNX_ID=4 TIME=..." echoes "TRNX_ID=4" after RTN_CD=0.
                pUser.Response($"USER_R RTN_CD=0 {pMessage.Substring(5, index-5)}");

            }
            catch (SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {ex.Message}");
                pUser.Response($"USER_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=2 ERR_DESC=[{ex.Message}]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response($"USER_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=3 ERR_DESC=[{ex.Message}]");
            }
        }
        #endregion

    }
}
