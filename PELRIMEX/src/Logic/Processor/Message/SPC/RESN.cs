/*
 * Handles a RESN request that adds, edits or removes a reason entry of a given type, then replies
 * with a RESN_R line. Processing parses ACTION, R_TYPE and REASON from the message and passes them
 * to the static Execute. Execute runs one query under a lock shared by every instance. The reply
 * carries RTN_CD 0 on success, 1 on a SQL error and 2 on any other error.
 */
using DOBS.Framework.DB.MSSQL;
using PELRIMEX.Comunication.Wrap;
using System;

namespace PELRIMEX.Logic.Processor.Message.SPC
{
    internal class RESN : ICommon, IDisposable
    {
        #region IDisposable Support
        private bool disposedValue;

        public RESN()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag only makes a repeated Dispose call do nothing; the class holds no resources
            // to release.
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // 삭제할 수 있는 패턴을 올바르게 구현하기 위해 추가된 코드입니다.
        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 위의 Dispose(bool disposing)에 정리 코드를 입력하세요.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Because the lock is static, Execute calls from all RESN instances and threads run one at
        /// a time.
        /// </summary>
        private static object thisLock = new object();
        internal static void Execute(string action, string r_type, string reason)
        {
            lock (thisLock)
            {
                // "0" inserts and "1" updates. Any other value, including an empty or unknown one,
                // deletes by R_TYPE alone and ignores the reason text.
                if (action == "0")
                {
                    Engine.Instance.DBManagement.Execute(Queries.InsertReason(r_type, reason), 3);
                }
                else
                {
                    if (action == "1")
                    {
                        Engine.Instance.DBManagement.Execute(Queries.UpdateReason(r_type, reason), 3);
                    }
                    else
                    {
                        Engine.Instance.DBManagement.Execute(Queries.DeleteReason(r_type), 3);
                    }
                }
            }
        }

        public void Processing(Common pUser, string pMessage)
        {
            // The reply echoes the text between the 5-character prefix and " TIME=". For "RESN
            // ID=7 TIME=1", idx is 9, Substring(5, 4) gives "ID=7", and the reply is "RESN_R ID=7
            // RTN_CD=0 ERR_DESC=[]".
            int idx = pMessage.IndexOf(" TIME=");
            try
            {
                pUser.Alive();
                string action = ExternalMethods.Parsing(pMessage, "ACTION");//0:ADD, 1:EDIT, 9:REMOVE
                string r_type = ExternalMethods.Parsing(pMessage, "R_TYPE");
                // Each single quote is doubled, the escape for a quote inside a SQL string
                // literal, and each double quote becomes two single quotes.
                string reason = ExternalMethods.Parsing(pMessage, "REASON").Replace("'", "''").Replace("\"", "''");
                Execute(action, r_type, reason);
                pUser.Response("RESN_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=0 ERR_DESC=[]");
            }
            catch (System.Data.SqlClient.SqlException exsql)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {exsql.Message}");
                pUser.Response("RESN_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[" + exsql.Message + "]");
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                pUser.Response("RESN_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=2 ERR_DESC=[" + ex.Message + "]");
            }
        }
    }
}
