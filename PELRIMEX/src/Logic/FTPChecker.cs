/*
 * Tracks, for each equipment ID, whether its FTP path answers a directory listing. Each Work call
 * first reloads the equipment list from the database when a reload is reserved, and one is
 * reserved from the start. It then checks every path in turn and raises OnChangeFTPState when a
 * result differs from the cached one, including the first result after unknown. Equipment that
 * leaves the list is dropped with a null-state event, and a changed path resets its state to
 * unknown. GetState only reads cached results and never waits on the network.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Threading;

namespace PELRIMEX.Logic
{
    /// <summary>
    /// 설비의 NAS FTP 경로 연결 상태를 확인합니다.
    /// </summary>
    internal class FTPChecker
    {
        internal static FTPChecker Instance { get; } = new FTPChecker();

        internal event Engine.ChangeFTPState OnChangeFTPState;

        /// <summary>경로 하나를 확인하는 제한 시간 (ms)</summary>
        internal long FtpTimeoutTime { get; set; } = 3000;

        /// <summary>각 FTP 서버에서 목록을 읽어 볼 폴더</summary>
        internal string FtpCheckDir { get; set; } = string.Empty;

        /// <summary>설비 ID 별 FTP 경로와 마지막 확인 결과 (null: 아직 모름)</summary>
        private readonly ConcurrentDictionary<string, (string Path, bool? State)> mStates = new ConcurrentDictionary<string, (string Path, bool? State)>();
        private CancellationTokenSource mCancel;
        /// <summary>
        /// Starts at 1 so the first Work loads the list. The exchange to 0 reads and clears the
        /// request in one step, so a ReserveLoading that arrives during a load still triggers the
        /// next one.
        /// </summary>
        private int mLoading = 1;

        internal void Start() => mCancel = ExternalMethods.Repeat(Work, () => 1000);

        internal void Stop() => mCancel?.Cancel();

        /// <summary>다음 확인 전에 설비 목록을 다시 읽습니다.</summary>
        internal void ReserveLoading() => Interlocked.Exchange(ref mLoading, 1);

        /// <summary>Y: 연결됨, N: 연결 안 됨, -: 아직 모름</summary>
        internal string GetState(string pEqpID, string pFtpPath = null)
        {
            if (!mStates.TryGetValue(pEqpID, out var state) || state.State == null || (pFtpPath != null && pFtpPath != state.Path))
                return "-";
            return state.State.Value ? "Y" : "N";
        }

        private void Work(CancellationToken pToken)
        {
            try
            {
                if (Interlocked.Exchange(ref mLoading, 0) == 1)
                    Load();
                foreach (var item in mStates)
                {
                    if (pToken.IsCancellationRequested)
                        break;
                    bool state = Check(item.Value.Path);
                    // TryUpdate compares against the snapshot taken before the check. If the entry
                    // changed in the meantime, the result is discarded and no event fires.
                    if (mStates.TryUpdate(item.Key, (item.Value.Path, state), item.Value) && item.Value.State != state)
                        OnChangeFTPState?.Invoke(item.Key, item.Value.Path, state);
                }
            }
            catch (Exception ex)
            {
                Engine.Instance?.Logger?.ERROR($"FTP 확인 실패 - {ex.Message}");
            }
        }

        private void Load()
        {
            using (DataTable dt = Engine.Instance.DBManagement.GetData(Queries.SelectFTPList(this)))
            {
                foreach (var item in mStates)
                {
                    // Single quotes in IDs are doubled for the DataTable filter expression.
                    if (dt.Select($"eqp_id = '{item.Key.Replace("'", "''")}'").Length <= 0 && mStates.TryRemove(item.Key, out _))
                        OnChangeFTPState?.Invoke(item.Key, item.Value.Path, null);
                }
                foreach (DataRow row in dt.Rows)
                {
                    string path = row["ftp_path"].ToString();
                    // An existing entry with the same path keeps its last state, while a new path
                    // starts as unknown again.
                    mStates.AddOrUpdate(row["eqp_id"].ToString(), (path, null), (_id, _old) => _old.Path == path ? _old : (path, null));
                }
            }
        }

        /// <summary>
        /// FTP 경로의 서버에서 FtpCheckDir 목록을 FtpTimeoutTime 안에 읽을 수 있는지 확인합니다.
        /// </summary>
        private bool Check(string pPath)
        {
            try
            {
                Uri server = new Uri((pPath.Contains("://") ? pPath : $"ftp://{pPath}").TrimEnd('/') + "/");
                string dir = FtpCheckDir.Trim('/');
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(dir.Length > 0 ? new Uri(server, dir + "/") : server);
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                // The same millisecond limit applies both to the request and to reading the
                // listing.
                request.Timeout = request.ReadWriteTimeout = (int)FtpTimeoutTime;
                if (server.UserInfo.Length > 0)
                {
                    // Credentials come from user:password in the URI. A user part with no colon
                    // gets an empty password.
                    string[] user = Uri.UnescapeDataString(server.UserInfo).Split(new[] { ':' }, 2);
                    request.Credentials = new NetworkCredential(user[0], user.Length > 1 ? user[1] : string.Empty);
                }
                using (var response = (FtpWebResponse)request.GetResponse())
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    // The whole listing is read, so success means the server delivered it, not
                    // only that it accepted the request.
                    reader.ReadToEnd();
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure, including a malformed path, counts as not connected.
                return false;
            }
        }
    }
}
