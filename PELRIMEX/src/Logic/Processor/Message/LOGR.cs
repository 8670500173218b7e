/*
 * Handles a LOGR logout request from a connection that has already logged in through LOGN. It
 * marks the connection as waiting for logout, replies LOGR_R with RTN_CD 0, then updates the user
 * record and appends a history row. RTN_CD 2 and 3 report a SqlException or another exception.
 */
using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class LOGR : ICommon, IDisposable
    {
        private bool disposedValue;

        public LOGR()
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

        public void Processing(Common pUser, string pMessage)
        {
            int index = pMessage.IndexOf(" TIME=");
            try
            {
                // An empty ID means LOGN never succeeded on this connection, so the request is
                // only logged and gets no reply.
                if (pUser.ID.Length <= 0)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] LOGN을 거치지 않고 LOGR을 송신.");
                    return;
                }

                pUser.Alive();
                pUser.IsLogoutWait = true;

                pUser.Response("LOGR_R " + pMessage.Substring(5, index - 5) + " RTN_CD=0 ERR_DESC=[]");

                // 소켓 비정상 종료 시 이슈 방지로 LOGR 응신 후 LOGOUT 처리
                System.Threading.Thread.Sleep(1);

                // Unlike in LOGN, UpdateUser is called here with the ID only, without the IP. Both
                // database writes happen after the reply has already been sent.
                Engine.Instance.DBManagement.Execute(Queries.UpdateUser(this, pUser.ID));
                Engine.Instance.DBManagement.Execute(Queries.InsertUserHist(this, pUser.IP, pUser.ID));
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {ex.Message}");
                pUser.Response($"LOGR_R {pMessage.Substring(5, index - 5)} RTN_CD=2 ERR_DESC=[{ex.Message}]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response($"LOGR_R {pMessage.Substring(5, index - 5)} RTN_CD=3 ERR_DESC=[{ex.Message}]");
            }
        }
    }
}
