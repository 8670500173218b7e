/*
 * Handles an equipment's connection-start message. If the connection's CustomerValues is still
 * null, it binds the connection to the message's EQP_ID in Engine.Instance.Requestors, first
 * evicting any live connection that already holds that ID. It then answers S1F2 and sends a
 * follow-up Request(1, 3, ...). After S1F4 has set CustomerValues, later messages only get the
 * S1F2 reply. In both cases the update time is written whenever the connection has an ID.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;

namespace PELRIMEX.Logic.Processor.Message.NFF
{
    internal class S1F1 : ICommon, IDisposable
    {
        private bool disposedValue;

        public S1F1()
        {
        }

        /// <summary>
        /// Holds no resources: only the flag changes, so repeated Dispose calls do nothing more.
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
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public void Processing(Common pUser, string pMessage)
        {
            try
            {
                pUser?.Alive();
                string lLocID = ExternalMethods.Parsing(pMessage, "LOC_ID");
                string lEqpID = ExternalMethods.Parsing(pMessage, "EQP_ID");
                int lEndIndex = pMessage.IndexOf(" TIME=");
                // Keeps the text between the first 9 characters and " TIME=", and echoes it after
                // "MSG=S1F2 ". For example, "MSG=S1F1 LOC_ID=L1 EQP_ID=E1 TIME=..." yields
                // "LOC_ID=L1 EQP_ID=E1". If " TIME=" is absent, IndexOf gives -1, Substring throws
                // and the general catch logs it.
                string lTimestamp = pMessage.Substring(9, lEndIndex - 9);
                if (pUser.CustomerValues == null)
                {
                    // The ID is set only once per connection, so a later S1F1 carrying another
                    // EQP_ID does not rebind it.
                    if (pUser.ID.Length <= 0 && lEqpID.Length > 0)
                    {
                        if(Engine.Instance.Requestors.TryGetValue(lEqpID, out var lLiveUser))
                        {
                            lLiveUser.Cause = "아이디 (" + lEqpID + ") 설비 중복 연결. 기존 연결 해제";
                            Engine.Instance.Logger.WARN($"[{lLiveUser.Type}][{lLiveUser.IP}:{lLiveUser.Port}] 설비아이디 ({lEqpID}) 설비 중복 연결. 기존 연결 해제 시작");
                            lLiveUser.Stop(true);
                            // Blocks until the old connection reports State false, so the ID can
                            // be added again below. This loop spins in 1 ms steps with no timeout.
                            while (lLiveUser.State)
                            {
                                Thread.Sleep(1);
                            }
                            Engine.Instance.Logger.INFO($"[{lLiveUser.Type}][{lLiveUser.IP}:{lLiveUser.Port}] 설비아이디 ({lEqpID}) 설비 중복 연결. 기존 연결 해제 성공");
                        }
                        pUser.ID = lEqpID;
                        if (Engine.Instance.Requestors.TryAdd(pUser.ID, pUser))
                        {
                            Engine.Instance.Logger.INFO($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] Added ID({pUser.ID}) socket.");
                        }
                        else
                        {
                            Engine.Instance.Logger.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] Adding ID({pUser.ID}) socket.");
                        }
                    }
                    pUser?.Response(pMessage: "MSG=S1F2 " + lTimestamp);
                    Thread.Sleep(100);
                    pUser?.Request(1, 3, lLocID, "EQP_ID=" + lEqpID, Engine.Instance.S9F9_TimeoutInterval);
                    Engine.Instance.RaiseEventUserState(pUser, false);
                }
                else
                {
                    pUser?.Response(pMessage: "MSG=S1F2 " + lTimestamp);
                }
                if (pUser.ID.Length > 0)
                {
                    Engine.Instance.DBManagement.Execute(Queries.UpdateTime(this, pUser.ID, lLocID), 3);
                }
            }catch (System.Data.SqlClient.SqlException lSqlExp)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {lSqlExp}");
            }
            catch (Exception lExp)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {lExp}");
            }
        }
    }
}
