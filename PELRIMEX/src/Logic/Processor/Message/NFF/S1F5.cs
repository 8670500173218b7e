/*
 * Applies an equipment's ready/online mode report. It first checks that S1F1 has already named the
 * connection and that EQP_ID and ROS_MODE are present. It then stores ROS_MODE on the connection,
 * replies S1F6, raises the user-state event and writes the mode as Y/N to the equipment record.
 * Finally it pushes an ESTA status line to each connected review PC listed for that equipment.
 * S6F21 checks the ROS_MODE flag set here before it accepts inspection requests.
 */
using System.Data;
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message.NFF
{
    internal class S1F5 : ICommon, IDisposable
    {
        private bool disposedValue;

        public S1F5()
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
            // This is computed before the try, so a missing " TIME=" fails only at the Substring
            // inside it, where the general catch logs it.
            int lEndIndex = pMessage.IndexOf(" TIME=");
            try
            {
                if (pUser.ID.Length <= 0)
                {
                    Engine.Instance.Logger.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] S1F5를 수신 했으나 이전에 S1F1 메시지 송신 없었거나 S1F1 메시지에 EQP_ID 항목의 값이 없었음.");
                    return;
                }

                string lEqpID = ExternalMethods.Parsing(pMessage, "EQP_ID");
                string lReadyOn = ExternalMethods.Parsing(pMessage, "ROS_MODE");

                if (lEqpID.Length <= 0)
                {
                    Engine.Instance.Logger.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] S1F5 메시지를 수신했으나 EQP_ID 항목의 값이 없음.");
                    return;
                }

                if (lReadyOn.Length <= 0)
                {
                    Engine.Instance.Logger.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] S1F5 메시지를 수신했으나 ROS_MODE 항목의 값이 없음.");
                    return;
                }

                pUser?.Alive();
                // Only the exact text "ON" turns the mode on; "on" or any other value sets it off
                // and is sent as "N".
                pUser.ROS_MODE = lReadyOn == "ON";
                lReadyOn = lReadyOn == "ON" ? "Y" : "N";
                pUser?.Response(pMessage: "MSG=S1F6 " + pMessage.Substring(9, lEndIndex - 9));
                Engine.Instance.RaiseEventUserState(pUser, pUser.ROS_MODE);
                Engine.Instance.DBManagement.Execute(Queries.UpdateEqpInfo(this, lEqpID, pUser.IP, lReadyOn), 3);
                try
                {
                    using DataTable? lDT = Engine.Instance?.DBManagement?.GetData(Queries.SelectReviewIP(this, lEqpID), 1);
                    if (lDT != null && lDT.Rows.Count > 0)
                    {
                        for (int i = 0; i < lDT.Rows.Count; i++)
                        {
                            // Each row has its own try, so one bad row or failed send does not
                            // stop notifying the remaining review PCs, e.g. with "STATUS=E1:Y".
                            // Rows whose IP has no entry in JPCUsers are skipped silently.
                            try
                            {
                                if (Engine.Instance.JPCUsers.TryGetValue(lDT.Rows[i]["review_pc_ip"].ToString(), out var lCommon))
                                {
                                    lCommon.Request("ESTA", "STATUS=" + lEqpID + ":" + lReadyOn);
                                }
                            }
                            catch (Exception lExp)
                            {
                                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {lExp}");
                            }
                        }
                    }
                }
                catch (Exception lSqlExp)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {lSqlExp}");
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
