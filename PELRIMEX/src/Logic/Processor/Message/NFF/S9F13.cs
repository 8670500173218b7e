/*
 * Handles this message type by only marking the sending connection alive. The message content is
 * never read, and any exception is logged with the sender's type and endpoint instead of
 * propagating.
 */
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message.NFF
{
    class S9F13 : ICommon, IDisposable
    {
        #region Disposable
        private bool disposedValue;
        public S9F13() { }
        /// <summary>
        /// Sets the flag once; nothing is released, so a second Dispose call does nothing more.
        /// </summary>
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
        #endregion

        public void Processing(Common pUser, string pMessage)
        {
            try
            {
                pUser.Alive();
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
            }
        }
    }
}
