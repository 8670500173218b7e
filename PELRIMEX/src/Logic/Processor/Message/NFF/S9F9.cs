/*
 * Treats this message purely as a sign of life from the sender. pMessage is ignored, and a failure
 * inside Alive is logged under the sender's type, IP and port instead of reaching the caller.
 */
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message.NFF
{
    class S9F9 : ICommon, IDisposable
    {
        #region Disposable
        private bool disposedValue;
        public S9F9() { }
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
                // The only work done; no reply is sent back to the sender.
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
