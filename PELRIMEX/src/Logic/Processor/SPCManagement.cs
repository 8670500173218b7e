/*
 * Reports to a WebSocket server: a login record on request, and, in each repeated cycle, every
 * group that the completion query returns. Each report is first saved as a JSON copy in a dated
 * SPC folder beside the executable. It is then sent up to RetryCount times, with a new connection
 * for each attempt, and the outcome is written to history. A group is marked as reported only
 * after its send succeeds, so a failed group is picked up again in a later cycle. Each cycle also
 * runs the reserved-delete query with DelCurProductTime negated and hands the copy folder to
 * DeleteOldFolders.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace PELRIMEX.Logic.Processor
{
    /// <summary>
    /// SPC+ 서버에 WebSocket 으로 보고합니다. (1: 리뷰PC 로그인, 2: 판정 완료된 그룹)
    /// </summary>
    internal class SPCManagement
    {
        internal static SPCManagement Instance { get; } = new SPCManagement();

        /// <summary>SPC+ 서버 주소 (ws://...)</summary>
        internal string Address { get; set; } = string.Empty;
        /// <summary>보고 한 건의 시도 횟수</summary>
        internal int RetryCount { get; set; } = 3;
        /// <summary>보고 사본 보관 일수</summary>
        internal long BackupDay { get; set; } = 30;
        /// <summary>보고 완료 후 현재 데이터를 지우기까지의 시간 (분)</summary>
        internal int DelCurProductTime { get; set; }

        private readonly string mBackupFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SPC");
        private CancellationTokenSource mCancel;

        internal void Start() => mCancel = ExternalMethods.Repeat(_token =>
        {
            try
            {
                ReportCompleteGroups();
                Engine.Instance.DBManagement.Execute(Queries.DeleteReservedCurProduct(this), 3, -DelCurProductTime);
                ExternalMethods.DeleteOldFolders(mBackupFolder, BackupDay);
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"SPC+ 보고 확인 실패 - {ex.Message}");
            }
        }, () => 1000);

        internal void Stop() => mCancel?.Cancel();

        /// <summary>리뷰PC 로그인 보고</summary>
        internal void SendType1(string pUserID, DateTime pTime)
        {
            // The invariant culture keeps the time text the same regardless of the machine locale.
            string report = JsonConvert.SerializeObject(new { TYPE = 1, USER_ID = pUserID, LOGIN_TIME = pTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) });
            // Login reports record no equipment ID and a count of 0 in history.
            Report(1, string.Empty, 0, $"LOGIN_{pUserID}_{pTime:yyyyMMddHHmmssfff}.json", report);
        }

        /// <summary>
        /// 모든 셀이 판정 (E) 또는 SKIP (K, tb_skip_data) 된 그룹을 셀과 함께 한 번 보고하고, 보고 완료로 표시합니다.
        /// </summary>
        private void ReportCompleteGroups()
        {
            using (DataTable groups = Engine.Instance.DBManagement.GetData(Queries.SelectCompleteGroup(this)))
            {
                foreach (DataRow group in groups.Rows)
                {
                    object[] key = { group["j_file_name"].ToString(), group["insp_eqp_id"].ToString(), group["flag"].ToString() };
                    using (DataTable cells = Engine.Instance.DBManagement.GetData(Queries.SelectGroupCells(this), 0, key))
                    {
                        // Column names are upper-cased so the serialized JSON property names are
                        // upper case whatever casing the database returns.
                        foreach (DataColumn column in cells.Columns)
                            column.ColumnName = column.ColumnName.ToUpper();
                        // On failure the group is skipped without being marked, which leaves it
                        // eligible for the next cycle.
                        if (!Report(2, key[1].ToString(), cells.Rows.Count, $"ROS_{key[1]}_{DateTime.Now:yyyyMMddHHmmssfff}.json", JsonConvert.SerializeObject(cells)))
                            continue;
                    }
                    // Both marking steps run only after a successful report.
                    Engine.Instance.DBManagement.Execute(Queries.InsertDelReserve(this), 3, key);
                    Engine.Instance.DBManagement.Execute(Queries.UpdateSkipReported(this), 3, key);
                }
            }
        }

        /// <summary>
        /// 보고 사본을 남기고 RetryCount 번까지 보고한 뒤 tb_spc_hist 에 결과를 기록합니다.
        /// </summary>
        private bool Report(int pType, string pInspEqpID, int pCount, string pFileName, string pReport)
        {
            string backup = Directory.CreateDirectory(Path.Combine(mBackupFolder, DateTime.Now.ToString("yyyyMMdd"))).FullName;
            File.WriteAllText(Path.Combine(backup, pFileName), pReport);
            string error = string.Empty;
            // Math.Max guarantees at least one attempt even when RetryCount is 0 or negative. The
            // loop stops at the first null result; with RetryCount 3, two failures followed by a
            // success make three sends and record OK.
            for (int count = 0; count < Math.Max(RetryCount, 1); count++)
            {
                try
                {
                    error = Send(pFileName, pReport);
                    if (error == null)
                        break;
                }
                catch (Exception ex)
                {
                    // The inner message is kept when present, otherwise the outer one. error stays
                    // non-null, so the next attempt still runs.
                    error = ex.InnerException?.Message ?? ex.Message;
                }
            }
            // History and the log record the error from the last attempt only.
            Engine.Instance.DBManagement.Execute(Queries.InsertSPCHist(this, pType.ToString(), pInspEqpID, pCount, pFileName, error == null ? "OK" : "NG", error ?? string.Empty), 3);
            if (error != null)
                Engine.Instance.Logger.ERROR($"SPC+ 보고 실패 {pFileName} - {error}");
            return error == null;
        }

        /// <summary>
        /// 보고 하나를 보내고 응답을 읽습니다. 성공하면 null, 아니면 서버가 알린 오류.
        /// </summary>
        private string Send(string pFileName, string pReport)
        {
            // One token limits the whole exchange of connect, send, receive and close to 10
            // seconds.
            using (var ws = new ClientWebSocket())
            using (var cts = new CancellationTokenSource(10000))
            {
                ws.ConnectAsync(new Uri(Address), cts.Token).GetAwaiter().GetResult();
                // The report is Base64-encoded inside a JSON envelope that also carries its file
                // name, and is sent as a single binary frame.
                byte[] message = Encoding.UTF8.GetBytes(JObject.FromObject(new { FILE_NAME = pFileName, DATA = Convert.ToBase64String(Encoding.UTF8.GetBytes(pReport)) }).ToString());
                ws.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Binary, true, cts.Token).GetAwaiter().GetResult();
                byte[] buffer = new byte[1024 * 64];
                // A single receive into a 64 KB buffer is taken as the whole answer.
                WebSocketReceiveResult result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).GetAwaiter().GetResult();
                // A close frame counts as failure, and its description is Base64-decoded to form
                // the error text.
                if (result.MessageType == WebSocketMessageType.Close)
                    return Encoding.UTF8.GetString(Convert.FromBase64String(result.CloseStatusDescription ?? string.Empty));
                var answer = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(buffer, 0, result.Count));
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cts.Token).GetAwaiter().GetResult();
                // An answer without RTN_CD throws KeyNotFoundException, which Report counts as a
                // failed attempt.
                if (answer["RTN_CD"] == "OK")
                    return null;
                // The error text is Base64-decoded twice and then read as UTF-8.
                return Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(answer["ERR_MSG"]))));
            }
        }
    }
}
