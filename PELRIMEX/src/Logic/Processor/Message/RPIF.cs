/*
 * Adds, edits or deletes a registered review PC, with TYPE choosing the action: "0" adds, "1"
 * updates and any other value deletes. Fields are read by key through ExternalMethods.Parsing.
 * Each query is built by Queries and run through Engine.Instance.DBManagement. An RPIF_R reply
 * echoing TRNX_ID then reports RTN_CD 0 on success, 9 for a duplicate on add, 2 for a SqlException
 * and 3 for any other exception. After a successful update, a connected review PC whose name
 * differs from the new ID gets a CHID request.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System.Data.SqlClient;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class RPIF : ICommon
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
            try
            {
                // 생존 시간 갱신
                pUser.Alive();

                string lQry = string.Empty;

                string lType = ExternalMethods.Parsing(pMessage, "TYPE");
                string lReviewPCIP = ExternalMethods.Parsing(pMessage, "REVIEW_PC_IP");
                string lReviewPCID = ExternalMethods.Parsing(pMessage, "REVIEW_PC_ID");
                string lMemo = ExternalMethods.Parsing(pMessage, "MEMO");
                // ACT_USER is the only field that is trimmed; the other fields pass through as
                // parsed.
                string lUserID = ExternalMethods.Parsing(pMessage, "ACT_USER").Trim();

                // ADD / EDIT / DEL
                if (lType == "0")
                {
                    // A non-empty first column means a row exists. The IP is checked before the
                    // ID, so when both already exist the reply names only the IP. Either match
                    // returns at once with RTN_CD=9 and writes nothing.
                    if (Engine.Instance.DBManagement.GetValue(Queries.ExistIP(this, lReviewPCIP), 0).Length > 0)
                    {
                        pUser.Response($"RPIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=9 ERR_DESC=['{lReviewPCIP}' IP has already been registered]");
                        return;
                    }
                    else if (Engine.Instance.DBManagement.GetValue(Queries.ExistID(this, lReviewPCID), 0).Length > 0)
                    {
                        pUser.Response($"RPIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=9 ERR_DESC=['{lReviewPCID}' has already been registered]");
                        return;
                    }
                    lQry = Queries.Add(this, lReviewPCIP, lReviewPCID, lUserID, pUser.IP, lMemo);
                }
                else if (lType == "1")
                {
                    lQry = Queries.Update(this, lReviewPCIP, lReviewPCID, lUserID, pUser.IP, lMemo);
                }
                else
                {
                    // The delete path runs its history query first and removes the row afterwards;
                    // the delete query itself runs at the shared Execute below.
                    lQry = Queries.DeleteHist(this, lReviewPCIP, lUserID, pUser.IP);
                    Engine.Instance.DBManagement.Execute(lQry);

                    lQry = Queries.Delete(this, lReviewPCIP);
                }

                // Runs the single add or update query, or the delete query built in the else
                // branch.
                Engine.Instance.DBManagement.Execute(lQry);

                // For deletes only, the dispatch history and the dispatch rows for the same IP are
                // cleared after the review PC row. An exception here skips the success reply and
                // goes to the catch blocks.
                if(lType == "2")
                {
                    lQry = Queries.DeleteDispatchHist(this, lReviewPCIP, lUserID, pUser.IP);
                    Engine.Instance.DBManagement.Execute(lQry);

                    lQry = Queries.DeleteDispatch(this, lReviewPCIP);
                    Engine.Instance.DBManagement.Execute(lQry);
                }


                // The success reply is sent only after every query for this type has run without
                // throwing.
                pUser.Response($"RPIF_R RTN_CD=0 TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")}");


                // JPCUsers is keyed by review PC IP. For example, a connected entry named A that
                // is updated to ID B is sent CHID with ID=B and the S9F9 timeout. Adds and deletes
                // never trigger this.
                if (lType == "1" && Engine.Instance.JPCUsers.TryGetValue(lReviewPCIP, out var lRev) && lRev.Name != lReviewPCID)
                {
                    lRev.Request("CHID", $"ID={lReviewPCID}", Engine.Instance.S9F9_TimeoutInterval);
                }

            }
            catch (SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {ex.Message}");
                pUser.Response($"RPIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=2 ERR_DESC=[{ex.Message}]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response($"RPIF_R TRNX_ID={ExternalMethods.Parsing(pMessage, "TRNX_ID")} RTN_CD=3 ERR_DESC=[{ex.Message}]");
            }
        }
        #endregion

    }
}
