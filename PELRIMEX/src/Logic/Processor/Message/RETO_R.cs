/*
 * Handles a RETO_R message by refreshing the sender's alive time through Alive; it does not read
 * the message text. Any SqlException or other exception from that call is logged with the sender's
 * type, IP and port and then dropped, so the sender never gets a reply. The dispose pattern holds
 * no resources and only sets a flag.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class RETO_R : ICommon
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

                // Setting the flag makes later Dispose calls do nothing; no managed or unmanaged
                // resources are held.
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
            }
            catch (System.Data.SqlClient.SqlException exs)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {exs.Message}");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
            }
        }
        #endregion

    }
}
