/*
 * Handles an incoming reply from a connection. It marks the sender alive and, when the reply's
 * ACK_CD is anything other than "0", relays EQP_ID, PRODUCT_ID and that code as a RENG line to the
 * review PC connection registered under REVIEWPC_IP. Exceptions are logged with the sender's type
 * and endpoint rather than rethrown.
 */
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message.NFF
{
    /// <summary>
    /// Data Send request (AVI>>AVI_REVIEW)
    /// </summary>
    class S6F76 : ICommon, IDisposable
    {
        #region Disposable
        private bool disposedValue;
        public S6F76() { }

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

                // A "0" code sends nothing onward, but the sender has already been marked alive
                // above.
                if (pMessage.Parsing("ACK_CD") != "0")
                {
                    Common aUser;

                    // The review PC is found by the IP carried inside the message, not by the
                    // sender's address; a miss is only logged.
                    if (Engine.Instance.JPCUsers.TryGetValue(pMessage.Parsing("REVIEWPC_IP"), out aUser))
                    {
                        aUser.Response($"RENG EQP_ID={pMessage.Parsing("EQP_ID")} PRODUCT_ID={pMessage.Parsing("PRODUCT_ID")} RTN_CD={pMessage.Parsing("ACK_CD")}");
                    }
                    else
                    {
                        Engine.Instance.Logger.ERROR($"{pMessage} 에 REVIEWPC_IP 값에 해당하는 Review PC 연결이 존재하지 않음.");
                    }
                }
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
