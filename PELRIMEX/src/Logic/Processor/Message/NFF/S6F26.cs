/*
 * Relays an equipment's non-zero acknowledgement back to the review PC named in the message. It
 * looks up REVIEWPC_IP in Engine.Instance.JPCUsers and sends a RENG line carrying EQP_ID,
 * PRODUCT_ID and the ACK_CD as RTN_CD. When no such connection exists, it logs an error.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message.NFF
{
    internal class S6F26 : ICommon, IDisposable
    {
        private bool disposedValue;

        public S6F26()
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
                // Only the exact text "0" counts as success and is dropped. Any other text, such
                // as "00", is forwarded; for example, ACK_CD=2 gives "RENG EQP_ID=E1 PRODUCT_ID=P1
                // RTN_CD=2".
                if (ExternalMethods.Parsing(pMessage, "ACK_CD") != "0")
                {
                    if (Engine.Instance.JPCUsers.TryGetValue(ExternalMethods.Parsing(pMessage, "REVIEWPC_IP"), out var lCommon))
                    {
                        lCommon.Response("RENG EQP_ID=" + ExternalMethods.Parsing(pMessage, "EQP_ID") + " PRODUCT_ID=" + ExternalMethods.Parsing(pMessage, "PRODUCT_ID") +
                            " RTN_CD=" + ExternalMethods.Parsing(pMessage, "ACK_CD"));
                    }
                    else
                    {
                        Engine.Instance.Logger.ERROR(pMessage + " 에 REVIEWPC_IP 값에 해당하는 Review PC 연결이 존재하지 않음.");
                    }
                }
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
