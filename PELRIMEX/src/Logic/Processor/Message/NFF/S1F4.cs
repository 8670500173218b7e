/*
 * Records the reply to the follow-up request that S1F1 sends. It refreshes the connection's
 * liveness and sets bit 0x1 in CustomerValues, which makes later S1F1 messages skip registration
 * and only reply.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message.NFF
{
    internal class S1F4 : ICommon, IDisposable
    {
        private bool disposedValue;

        public S1F4()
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
                pUser?.Alive();
                // A null CustomerValues counts as 0, so null becomes 1 and 2 becomes 3; any other
                // bits are kept.
                pUser.CustomerValues = (int)(pUser.CustomerValues ?? 0) | 0x1;
            }
            catch (System.Data.SqlClient.SqlException lSqlExp)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {lSqlExp.Message}");
            }
            catch (Exception lExp)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {lExp.Message}");
            }
        }
    }
}
