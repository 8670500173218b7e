/*
 * Handles RBGN from a logged-in connection. It parses LOT_ID, TRAY_ID and PRODUCT_ID, confirms the
 * product still exists, marks it through UpdateProduct and refreshes the reviewer's last
 * inspection time keyed on the connection IP. Replies are RBGN_R lines echoing the fields before
 * TIME=. RTN_CD is 0 on success, 1 when the product row is gone, 2 for a SqlException and 3 for
 * other exceptions.
 */
using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor.Message
{
    internal class RBGN : ICommon, IDisposable
    {
        private bool disposedValue;

        public RBGN()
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
                // Without a prior LOGN, the request is logged and dropped with no reply.
                if (pUser.ID.Length <= 0)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] LOGN을 거치지 않고 RBGN 송신.");
                    return;
                }

                pUser.Alive();

                string lotID = ExternalMethods.Parsing(pMessage, "LOT_ID");
                string trayID = ExternalMethods.Parsing(pMessage, "TRAY_ID");
                string productID = ExternalMethods.Parsing(pMessage, "PRODUCT_ID");
                string eqpID = ExternalMethods.Parsing(pMessage, "EQP_ID");

                // An empty result from ExistProduct counts as absent. The Korean error text tells
                // the client the product may have been removed by the equipment or ROS after a
                // timeout.
                if (Engine.Instance.DBManagement.GetValue(Queries.ExistProduct(this, lotID, trayID, productID)).Length <= 0)
                {
                    pUser.Response($"RBGN_R {pMessage.Substring(5, index - 5)} RTN_CD=1 ERR_DESC=['{productID}' 이 존재하지 않습니다. 설비 혹은 ROS 에서 타임아웃으로 인해 삭제했을 수 있습니다.]");
                    return;
                }

                // The product update runs before the review-time update. A SqlException in either
                // one skips the success reply and returns RTN_CD 2.
                Engine.Instance.DBManagement.Execute(Queries.UpdateProduct(this, lotID, trayID, productID));

                Engine.Instance.DBManagement.Execute(Queries.UpdateReviewLastInspTime(this, pUser.IP));

                pUser.Response("RBGN_R " + pMessage.Substring(5, index - 5) + " RTN_CD=0 ERR_DESC=[]");
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {ex.Message}");
                pUser.Response($"RBGN_R {pMessage.Substring(5, index - 5)} RTN_CD=2 ERR_DESC=[{ex.Message}]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response($"RBGN_R {pMessage.Substring(5, index - 5)} RTN_CD=3 ERR_DESC=[{ex.Message}]");
            }
        }
    }
}
