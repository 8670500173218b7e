/*
 * Registers or removes a machine's hardware ID against a license limit and replies with an RGST_R
 * line. Processing runs under a per-instance lock. If IS_ADD is not "1", it removes the HWID.
 * Otherwise it compares the count read from the database with AllowableQuantity before inserting
 * the HWID, client IP and PC_NAME. RTN_CD is 0 for success, 1 for the limit or any exception, and
 * 9 when the insert changes no rows.
 */
using DOBS.Framework.DB.MSSQL;
using PELRIMEX.Comunication.Wrap;
using System;
using System.Data.SqlClient;

namespace PELRIMEX.Logic.Processor.Message.SPC
{
    internal class RGST : ICommon, IDisposable
    {
        #region IDisposable Support
        private bool disposedValue;

        public RGST()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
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
        /// Interlocked makes each read and write of the 64-bit value atomic, even in a 32-bit
        /// process where a plain long access can be split into two halves.
        /// </summary>
        internal long AllowableQuantity
        {
            get
            {
                return System.Threading.Interlocked.Read(ref this.mAllowableQuantity);
            }
            set
            {
                System.Threading.Interlocked.Exchange(ref this.mAllowableQuantity, value);
            }
        }
        /// <summary>
        /// Holds 1 until something assigns AllowableQuantity.
        /// </summary>
        long mAllowableQuantity = 1;

        /// <summary>
        /// This is an instance field, so only calls on the same RGST object are serialized. For
        /// that object, the count check and the insert cannot interleave.
        /// </summary>
        object thisLock = new object();
        public void Processing(Common pUser, string pMessage)
        {
            lock (thisLock)
            {
                int idx = pMessage.IndexOf(" TIME=");
                try
                {
                    pUser.Alive();
                    string hwid = ExternalMethods.Parsing(pMessage, "HWID");
                    string pc_name = ExternalMethods.Parsing(pMessage, "PC_NAME");
                    // Any value other than "1", including a missing one, is treated as removal.
                    // The reply is 0 whatever the number of rows removed.
                    if (ExternalMethods.Parsing(pMessage, "IS_ADD") != "1")
                    {
                        Engine.Instance.DBManagement.Execute(Queries.RemoveHWID(this, hwid), 3);
                        pUser.Response("RGST_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=0 ERR_DESC=[]");
                        return;
                    }

                    // The request is refused only when the stored count is strictly greater than
                    // the limit. With the default 1, a count of 1 still goes on to insert and a
                    // count of 2 is refused.
                    if (ExternalMethods.Int32(Engine.Instance.DBManagement.GetValue(Queries.AddedCount(this))) > this.AllowableQuantity)
                    {
                        pUser.Response("RGST_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[Exceeded authorized license quantity. Please contact system manager.]");
                        return;
                    }

                    // Execute's result is read as an affected-row count, and zero rows ends in
                    // RTN_CD=9.
                    if (Engine.Instance.DBManagement.Execute(Queries.InsertHWID(this, hwid, pUser.IP, pc_name), 3) > 0)
                    {
                        pUser.Response("RGST_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=0 ERR_DESC=[]");
                        return;
                    }
                    else
                    {
                        pUser.Response("RGST_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=9 ERR_DESC=[A database problem occurred while processing the job. Please contact system manager.]");
                        return;
                    }
                }
                catch (System.Data.SqlClient.SqlException exsql)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] SqlException - {exsql.Message}");
                    pUser.Response("RGST_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[" + exsql.Message + "]");
                }
                catch (Exception ex)
                {
                    Engine.Instance?.Logger?.ERROR($"[{pUser.Type}][{pUser.IP}:{pUser.Port}] {ex.Message}");
                    pUser.Response("RGST_R " + pMessage.Substring(5, idx - 5) + " RTN_CD=1 ERR_DESC=[" + ex.Message + "]");
                }
            }
        }
    }
}
