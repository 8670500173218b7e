/*
 * Ends a user's session on a connection. It calls Dispatcher.Instance.DBClose, updates the user
 * and history tables, and replies RTN_CD=0 with the request fields echoed. It then clears ID and
 * Name and raises a false user-state event. Errors reply with RTN_CD 2 or 3 and leave ID and Name
 * as they were.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class LOGF : ICommon, IDisposable
    {
        private bool disposedValue;

        public LOGF()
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
            int timeIndex = pMessage.IndexOf(" TIME=");
            try
            {
                pUser.Alive();

                Dispatcher.Instance.DBClose(pUser);
                // Both queries use pUser.ID, so they must run before the ID is cleared below.
                Engine.Instance.DBManagement.Execute(Queries.UpdateUser(this, pUser.ID), 3);
                Engine.Instance.DBManagement.Execute(Queries.InsertUserHist(this, pUser.IP, pUser.ID), 3);

                pUser.Response("LOGF_R " + pMessage.Substring(5, timeIndex - 5) + " RTN_CD=0 ERR_DESC=[]");
                // With the ID emptied, later LINK messages neither save a last user nor dispatch.
                pUser.ID = string.Empty;
                pUser.Name = string.Empty;
                Engine.Instance.RaiseEventUserState(pUser, false);
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {e.Message}");
                pUser.Response("LOGF_R " + pMessage.Substring(5, timeIndex - 5) + $" RTN_CD=2 ERR_DESC=[{e.Message}]");
            }
            catch (Exception e)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {e.Message}");
                pUser.Response("LOGF_R " + pMessage.Substring(5, timeIndex - 5) + $" RTN_CD=3 ERR_DESC=[{e.Message}]");
            }
        }
    }
}
