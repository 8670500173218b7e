/*
 * Routes text messages from equipment, review-PC and Davinci connections to per-message handlers,
 * and holds the settings those handlers and background services read. SystemType picks the mode: 1
 * serves equipment and review PCs, and any other value runs the standalone dispatcher with SPC and
 * Davinci management. Construction publishes the object as the static Instance, then Init builds
 * MsgProcessor by reflection, loads settings through ReloadInfo and starts the services for that
 * mode. Processing, DisConnected and Timeout are per-connection entry points that bracket their
 * work with TaskCount. IsComplete reads that count, and Stop cancels the background loop.
 */
using DOBS.Framework;
using DOBS.Framework.DB.MSSQL;
using PELRIMEX.Comunication.Wrap;
using PELRIMEX.Logic.Processor.Message;
using PELRIMEX.Logic.Processor.Message.SPC;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PELRIMEX.Logic
{
    /// <summary>
    /// Every constructor overwrites the static Instance, and much of the code reads Engine.Instance
    /// rather than this, so only the most recently constructed engine is in effect.
    /// </summary>
    public class Engine : IDisposable
    {
        /// <summary>
        /// Raised in mode 1 only, by forwarding FTPChecker's event from Init; pIsConnected is
        /// nullable, so a third state besides connected and disconnected can be passed.
        /// </summary>
        public delegate void ChangeFTPState(string pDeviceID, string pDeviceAddr, bool? pIsConnected);
        public event ChangeFTPState OnChangeFTPState;

        /// <summary>
        /// Raised through RaiseEventUserState, which swallows any exception thrown by a subscriber.
        /// </summary>
        public delegate void ChangeUserState(Common pUser, bool pIsLogOn);
        public event ChangeUserState OnChangeUserState;

        /// <summary>
        /// Created in Init and cancelled in Stop; its token is the only way out of the BGWorker
        /// loop.
        /// </summary>
        private CancellationTokenSource mCtx;

        /// <summary>
        /// The default is 1, and the first constructor sets 1 again; DisConnected acts only on 1 or
        /// 2, while Init, Processing and Stop treat every value other than 1 as the dispatcher
        /// mode.
        /// </summary>
        internal int SystemType { get; private set; } = 1;
        /// <summary>
        /// Set true when BGWorker starts and false only when cancellation ends its loop; in the
        /// dispatcher mode BGWorker never runs, so it stays false.
        /// </summary>
        internal bool mBGWorking = false;
        /// <summary>
        /// Number of Processing, DisConnected and Timeout calls currently running, changed only
        /// with Interlocked so concurrent connections can update it.
        /// </summary>
        public long TaskCount = 0;

        private bool disposedValue;

        public static Engine Instance { get; private set; }
        /// <summary>
        /// Equipment connections, looked up by equipment id; only the first constructor assigns it.
        /// </summary>
        internal ConcurrentDictionary<string, Common> Requestors { get; set; }
        internal WebSocketClient Davinci { get; set; }
        /// <summary>
        /// Review-PC connections, looked up by the review PC's IP address.
        /// </summary>
        internal ConcurrentDictionary<string, Common> JPCUsers { get; set; }
        internal DOBS.Framework.DB.MSSQL.Engine DBManagement { get; set; }
        internal TextLogger Logger { get; set; }

        /// <summary>
        /// Message handlers keyed by their class name, so a message whose MSG field is "RGST"
        /// reaches the class named RGST.
        /// </summary>
        internal ConcurrentDictionary<string, Logic.Processor.Message.ICommon> MsgProcessor;

        /// <summary>
        /// Stays null until ReloadInfo, in the dispatcher mode, reads an FTP row whose code2 starts
        /// with DFS_CLU; the key is code2, Path comes from value_s and Count from value_i.
        /// </summary>
        public ConcurrentDictionary<string, (string Path, int Count)> DFS_FTP_Info { get; set; } = null;

        /// <summary>
        /// Milliseconds, 10000 being 10 s by default; passed as the reply timeout to Request calls
        /// and replaced atomically from ReloadInfo or SetS9F9TimeoutTime.
        /// </summary>
        internal long S9F9_TimeoutInterval = 10000;

        /// <summary>
        /// [ ADC안에서 사용할 때 사용하는 생성자.]
        /// </summary>
        /// <param name="pEQPUsers"></param>
        /// <param name="pJPCUsers"></param>
        /// <param name="pDB"></param>
        /// <param name="pLogger"></param>
        public Engine(ref ConcurrentDictionary<string, Common> pEQPUsers,
                      ref ConcurrentDictionary<string, Common> pJPCUsers,
                      ref DOBS.Framework.DB.MSSQL.Engine pDB,
                      ref TextLogger pLogger)
        {
            // Instance must be set before Init, because ReloadInfo and BGWorker reach the database
            // through Engine.Instance.
            Instance = this;

            this.Requestors = pEQPUsers;
            this.JPCUsers = pJPCUsers;
            this.DBManagement = pDB;
            this.Logger = pLogger;
            this.SystemType = 1;

            Init();
        }

        /// <summary>
        /// [ Dispatcher 단독으로 운영할 때 사용하는 생성자.]
        /// </summary>
        /// <param name="pDB"></param>
        /// <param name="pLogger"></param>
        public Engine(ref ConcurrentDictionary<string, Common> pJPCUsers,
              ref DOBS.Framework.DB.MSSQL.Engine pDB,
              ref TextLogger pLogger,
              int pSystemType)
        {
            // Same ordering as the other constructor: Instance first, then fields, then Init.
            // Requestors is not assigned by this constructor.
            Instance = this;

            this.JPCUsers = pJPCUsers;
            this.DBManagement = pDB;
            this.Logger = pLogger;
            // Only 2 starts the dispatcher-specific disconnect handling in DisConnected, but every
            // value other than 1 selects the SPC handlers and services in Init.
            this.SystemType = pSystemType;

            Init();

        }

        /// <summary>
        /// Runs on a pool task in mode 1 only. Each pass, while the database is open, it reads
        /// stale product rows; for each row it writes a history record with AbnormalOldProduct,
        /// deletes the current row, and tells the owning equipment about the ROS timeout. It then
        /// waits about one second before the next pass. Database and other errors are logged and
        /// followed by a one-second pause, and only cancellation ends the loop.
        /// </summary>
        private void BGWorker(CancellationToken token)
        {
            this.mBGWorking = true;
            Stopwatch sw = new Stopwatch();

            while (true)
            {
                try
                {
                    #region 처리되지 않은 오래된 product 정보를 확인하여 삭제하는 로직.

                    // While the database is closed the cleanup is skipped, but the one-second wait
                    // still runs, so cancellation is still noticed.
                    if (Engine.Instance.DBManagement.IsOpen)
                    {
                        using (DataTable dt = Engine.Instance.DBManagement.GetData(Queries.SelectOldProduct(this), default))
                        {
                            if (dt != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    // The delete runs only when the history insert reports
                                    // affected rows, so a stale row is never removed without its
                                    // history record.
                                    if (Engine.Instance.DBManagement.Execute(Queries.InsertProductHist(this, dt.Rows[i]["lot_id"].ToString(), dt.Rows[i]["tray_id"].ToString(),
                                        dt.Rows[i]["product_id"].ToString(), "N", ErrorCodes.AbnormalOldProduct), 3) > 0)
                                    {
                                        // The equipment is notified only when the delete affected
                                        // rows, so a row already removed elsewhere does not
                                        // produce a second notice.
                                        if (Engine.Instance.DBManagement.Execute(Queries.DeleteProduct(this, dt.Rows[i]["lot_id"].ToString(), dt.Rows[i]["tray_id"].ToString(),
                                            dt.Rows[i]["product_id"].ToString(), dt.Rows[i]["eqp_id"].ToString()), 3) > 0)
                                        {
                                            Logger.WARN($"Current 테이블에 설비 {dt.Rows[i]["eqp_id"]}의 오래된 {dt.Rows[i]["product_id"]} 데이터 삭제");

                                            //ROS TimeOut.
                                            if (Requestors.TryGetValue(dt.Rows[i]["eqp_id"]?.ToString() ?? "", out Common eqpUser))
                                            {
                                                if (eqpUser != null)
                                                {
                                                    // Calls Request with 6 and 75. REVIEWER_ID is left
                                                    // empty because no reviewer is involved; the review
                                                    // PC name comes from the row's id column. The reply
                                                    // timeout is the current S9F9_TimeoutInterval.
                                                    eqpUser.Request(6, 75, dt.Rows[i]["loc_id"].ToString(), $"EQP_ID={dt.Rows[i]["eqp_id"]} PRODUCT_ID={dt.Rows[i]["product_id"]} " +
                                                        $"REVIEWPC_NAME={dt.Rows[i]["id"]} REVIEWPC_IP={dt.Rows[i]["review_pc_ip"]} REVIEWER_ID= " +
                                                        $"END_CD={ErrorCodes.ROSTimeout} LOT_ID={dt.Rows[i]["lot_id"]} TRAY_ID={dt.Rows[i]["tray_id"]}", this.S9F9_TimeoutInterval);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                    // Polls the token every millisecond for up to 1000 ms instead of one long
                    // sleep, so Stop takes effect within about a millisecond.
                    sw.Reset();
                    sw.Start();
                    while (sw.ElapsedMilliseconds < 1000)
                    {
                        if (token.IsCancellationRequested)
                        {
                            // The OperationCanceledException thrown here is caught below, which
                            // clears mBGWorking and leaves the outer loop.
                            token.ThrowIfCancellationRequested();
                            break;
                        }
                        Thread.Sleep(1);
                    }
                    sw.Stop();

                }
				catch (TaskCanceledException) { mBGWorking = false; break; }
				catch (OperationCanceledException) { mBGWorking = false; break; }
				catch (SqlException ex) { Instance?.Logger?.ERROR($"SqlException - {ex}"); Thread.Sleep(1000); }
                catch (Exception ex) { Instance?.Logger?.ERROR($"{ex}"); Thread.Sleep(1000); }

			}

        }

        /// <summary>
        /// Only drops the handler dictionary; disposedValue makes later calls do nothing.
        /// Background services are stopped by Stop, not here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    MsgProcessor = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Handles a closed connection. In mode 1, for an equipment connection with a non-empty ID,
        /// it finds the review PCs dispatched to that equipment whose equipment-list state is 'N'
        /// and sends each connected one ESTA with STATUS=&lt;id&gt;:N. In mode 2 it passes the user
        /// to Dispatcher.DBClose.
        /// </summary>
        public void DisConnected(Common pUser)
        {
            try
            {
                System.Threading.Interlocked.Increment(ref this.TaskCount);
                if (this.SystemType == 1)
                {
                    // Non-equipment users and empty IDs return here; the finally block still
                    // decrements TaskCount.
                    if (pUser.Type != "EQP" || pUser.ID.Length <= 0) return;

                    string select_dispatch_queue = string.Empty;

                    select_dispatch_queue = "  select a.review_pc_ip  \r\n";
                    select_dispatch_queue += "   from tb_dispatch_eqp a, \r\n";
                    select_dispatch_queue += "        tb_eqp_list b \r\n";
                    // Single quotes in the ID are doubled so the value stays inside the SQL string
                    // literal.
                    select_dispatch_queue += " where a.eqp_id = '" + pUser.ID.Replace("'", "''") + "' \r\n";
                    select_dispatch_queue += "    and a.eqp_id = b.eqp_id \r\n";
                    select_dispatch_queue += "   and b.state = 'N' \r\n";

                    using (DataTable dt = Engine.Instance?.DBManagement?.GetData(select_dispatch_queue))
                    {
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // Review PCs that are not connected are skipped, and a failing
                                // send is swallowed so the remaining PCs are still notified.
                                if (Instance.JPCUsers.TryGetValue(dt.Rows[i]["review_pc_ip"].ToString(), out Common jpcUser))
                                {
                                    try { jpcUser.Request("ESTA", $"STATUS={pUser.ID}:N"); }
                                    catch { }
                                }
                            }
                        }
                        else { Logger?.INFO("ESTA 송신 대상 없음."); }
                    }
                }
                else if (this.SystemType == 2)
                {
                    Processor.Dispatcher.Instance.DBClose(pUser);
                }

            }
            catch (Exception ex) { Logger?.ERROR(ex.Message); }
            finally { System.Threading.Interlocked.Decrement(ref this.TaskCount); }
        }

        /// <summary>
        /// Builds the handler table, loads settings, then starts the services for the current mode.
        /// ReloadInfo must follow the table, because an ALLOWABLE row casts MsgProcessor["RGST"].
        /// </summary>
        private void Init()
        {
            if (this.MsgProcessor == null)
                this.MsgProcessor = new ConcurrentDictionary<string, Logic.Processor.Message.ICommon>();

            // Selects the extra handler namespace: types in a namespace ending "Message.NFF" load
            // in mode 1, and those ending "Message.SPC" load in any other mode.
            string order = "Message.NFF";
            if (this.SystemType == 2)
                order = "Message.SPC";

            // Keeps top-level types that have a base type and sit in a namespace ending "Message"
            // or the chosen suffix, excluding names ending "ICommon". For example, a class in
            // ...Message.SPC loads only outside mode 1.
            foreach (Type? type in Assembly.GetExecutingAssembly().GetTypes().Where(_type =>
                _type.Namespace != null &&
                _type.BaseType != null &&
                _type.ReflectedType == null &&
                (_type.Namespace.EndsWith("Message") || _type.Namespace.EndsWith(order))
                && !_type.Name.EndsWith("ICommon")))
            {
                // TryAdd keeps the first type with a given short name, so a same-named class in
                // another matching namespace is ignored. CreateInstance needs a public
                // parameterless constructor.
                this.MsgProcessor.TryAdd(type.Name, Assembly.GetExecutingAssembly().CreateInstance(type.FullName) as Logic.Processor.Message.ICommon);
            }

            this.ReloadInfo();

            // BackGround Worker Start!
            mCtx = new CancellationTokenSource();
            // The stale-product loop exists only in mode 1; in the dispatcher mode mBGWorking
            // stays false.
            if (this.SystemType == 1)
                Task.Run(() => BGWorker(mCtx.Token));

            if (this.SystemType == 1)
            {
                // Re-raises FTPChecker's state changes as this class's own event, so subscribers
                // need only the engine.
                FTPChecker.Instance.OnChangeFTPState += (id, addr, isConnected) => { OnChangeFTPState?.Invoke(id, addr, isConnected); };
                FTPChecker.Instance.Start();
            }
            // Dispatcher Mode에서 사용. - for SPC 또는 DaViLog.
            else
            {
                Processor.DavinciManagement.Instance.Start();
                Processor.SPCManagement.Instance.Start();
            }
            // Runs in both modes, after the settings have been loaded.
            Processor.Dispatcher.Instance.Init();
        }

        /// <summary>
        /// Reads MSG and TRNX_ID, clears the pending timeout when the message is a reply, drops
        /// replies that need no further work, and otherwise runs the handler registered under MSG.
        /// Any exception is logged, and TaskCount is restored in finally.
        /// </summary>
        public void Processing(Common pUser, string pMessage)
        {
            try
            {
                System.Threading.Interlocked.Increment(ref this.TaskCount);
                string TRNX_ID = ExternalMethods.Parsing(pMessage, "TRNX_ID");
                string MSG = ExternalMethods.Parsing(pMessage, "MSG");
                // When MSG is absent, the first space-delimited word is used; a message with
                // neither MSG nor a space makes Substring throw, and the catch logs it.
                if (MSG.Length <= 0)
                    MSG = pMessage.Substring(0, pMessage.IndexOf(' '));

                if (Engine.Instance.SystemType == 1)
                {
                    if (MSG.Trim().Length > 0 && TRNX_ID.Trim().Length > 0)
                    {
                        #region check response message.
                        int function;
                        // Takes the digits after the first 'F' as the function number. "S6F76"
                        // gives 76, which is even, so it is a reply and its TRNX_ID timeout is
                        // removed; "S6F75" gives 75, which is odd, so it is not. A name without
                        // 'F', such as "RGST", fails to parse.
                        if (pUser.Type == "EQP" && int.TryParse(MSG.Substring(MSG.IndexOf('F') + 1, MSG.Length - (MSG.IndexOf('F') + 1)), out function)
                            && function > 0 && function % 2 == 0)
                        {
                            pUser.RemoveTimeout(TRNX_ID);
                        }
                        else if (MSG.Length == 6 && MSG.IndexOf("_R") > 0)
                        {
                            pUser.RemoveTimeout(TRNX_ID);
                        }

                        // Names ending "_T", "RBGN_R" and "REND_R" stop here; other replies, such
                        // as even S-F functions, still go on to the handler lookup.
                        if (MSG.EndsWith("_T") || MSG.EndsWith("RBGN_R") || MSG.EndsWith("REND_R"))
                            return;
                        #endregion
                        #region process request message

                        if (MsgProcessor.TryGetValue(MSG, out Logic.Processor.Message.ICommon command))
                        {
                            command.Processing(pUser, pMessage);
                            command = null;
                        }
                        else
                        {
                            Logger?.ERROR("지원하지 않는 메시지(" + MSG + ")");
                        }
                        #endregion
                    }
                    else
                    {
                        Logger?.ERROR("지원하지 않는 메시지(" + MSG + "). 원본 메시지 = " + pMessage);
                    }
                }
                else
                {
                    // In the dispatcher mode only review-PC messages with both MSG and TRNX_ID
                    // take this path; Davinci messages skip the timeout handling and go straight
                    // to their handler.
                    if (pUser.Type == "JPC"
                        && MSG.Trim().Length > 0 && TRNX_ID.Trim().Length > 0)
                    {
                        #region check response message.

                        // Only the six-character "_R" rule applies here; there is no S-F parsing
                        // in this mode.
                        if (MSG.Length == 6 && MSG.IndexOf("_R") > 0)
                        {
                            pUser.RemoveTimeout(TRNX_ID);
                        }

                        // PHLD_R is dropped in this mode as well as the three mode-1 endings.
                        if (MSG.EndsWith("_T")
                            || MSG.EndsWith("RBGN_R")
                            || MSG.EndsWith("REND_R")
                            || MSG.EndsWith("PHLD_R"))
                            return;

                        #endregion
                        #region process request message

                        if (MsgProcessor.TryGetValue(MSG, out Logic.Processor.Message.ICommon command))
                        {
                            command.Processing(pUser, pMessage);
                            command = null;
                        }
                        else
                        {
                            Logger?.ERROR("지원하지 않는 메시지(" + MSG + ")");
                        }
                        #endregion
                    }
                    else if(pUser.Type == "DAVINCI"){
                        if (MsgProcessor.TryGetValue(MSG, out Logic.Processor.Message.ICommon command))
                        {
                            command.Processing(pUser, pMessage);
                            command = null;
                        }
                        else
                        {
                            Logger?.ERROR("지원하지 않는 메시지(" + MSG + ")");
                        }
                    }
                    else
                    {
                        Logger?.ERROR("지원하지 않는 메시지(" + MSG + "). 원본 메시지 = " + pMessage);
                    }
                }


            }
            catch (Exception ex) { Logger?.ERROR(ex.Message); }
            finally { System.Threading.Interlocked.Decrement(ref this.TaskCount); }
        }

        internal void RaiseEventUserState(Common pUser, bool pIsLogOn)
        {
            try
            {
                OnChangeUserState?.Invoke(pUser, pIsLogOn);
            }
            catch { }
        }

        /// <summary>
        /// Reads the basis-info rows and applies each one to the component it configures. Mode 1
        /// keys on code2; other modes key on code1 and use code2 to pick the target. Rows with
        /// unknown codes are ignored, so calling it again overwrites only the settings still
        /// present in the table.
        /// </summary>
        public void ReloadInfo()
        {
            using (DataTable dt = Engine.Instance?.DBManagement?.GetData(Queries.ReadBasisInfo(this)))
            {
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string stype;
                        if (this.SystemType == 1)
                        {
                            stype = dt.Rows[i]["code2"].ToString();
                            switch (stype)
                            {
                                case "S9F9":
                                    // value_i is in seconds; for example, 30 becomes 30000 ms.
                                    Interlocked.Exchange(ref Instance.S9F9_TimeoutInterval, ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString()) * 1000);
                                    break;

                                case "CHECK_MS":
                                    // Passed through unscaled, unlike the S9F9 row.
                                    FTPChecker.Instance.FtpTimeoutTime = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString());
                                    break;

                                case "CHECK_DIR":
                                    FTPChecker.Instance.FtpCheckDir = dt.Rows[i]["value_s"].ToString();
                                    break;
                            }
                        }
                        else
                        {
                            stype = dt.Rows[i]["code1"].ToString();
                            switch (stype)
                            {
                                case "FTP":
                                    if (dt.Rows[i]["code2"].ToString().StartsWith("DFS_CLU"))
                                    {
                                        if (this.DFS_FTP_Info == null)
                                            this.DFS_FTP_Info = new ConcurrentDictionary<string, (string Path, int Count)>();
                                        // An existing entry is replaced through TryUpdate against
                                        // the value just read, so a concurrent change makes the
                                        // update fail without notice.
                                        if (this.DFS_FTP_Info.TryGetValue(dt.Rows[i]["code2"].ToString(), out (string Path, int Count) value))
                                        {
                                            this.DFS_FTP_Info.TryUpdate(dt.Rows[i]["code2"].ToString(), (dt.Rows[i]["value_s"].ToString(), ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString())), value);
                                        }
                                        else
                                        {
                                            this.DFS_FTP_Info.TryAdd(dt.Rows[i]["code2"].ToString(), (dt.Rows[i]["value_s"].ToString(), ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString())));
                                        }
                                    }
                                    break;

                                case "WEB_SOCKET":
                                    if (dt.Rows[i]["code2"].ToString() == "SPC")
                                    {
                                        Logic.Processor.SPCManagement.Instance.RetryCount = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString());
                                        Logic.Processor.SPCManagement.Instance.Address = dt.Rows[i]["value_s"].ToString();
                                    }
                                    break;

                                case "BACKUP":
                                    if (dt.Rows[i]["code2"].ToString() == "SPC")
                                        Logic.Processor.SPCManagement.Instance.BackupDay = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString());

                                    else if (dt.Rows[i]["code2"].ToString() == "DAVINCI")
                                        Logic.Processor.DavinciManagement.Instance.BackupDay = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString());
                                    break;

                                case "SHARE_FOLDER":
                                    if (dt.Rows[i]["code2"].ToString() == "DAVINCI")
                                    {
                                        Logic.Processor.DavinciManagement.Instance.ShareFolder = dt.Rows[i]["value_s"].ToString();
                                        Logic.Processor.DavinciManagement.Instance.AddDays = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString());
                                    }
                                    break;

                                case "CYCLE":
                                    if (dt.Rows[i]["code2"].ToString() == "DAVINCI")
                                    {
                                        // value_S holds the unit. For example, "M" with value_i 5
                                        // gives 5 × 1000 × 60 = 300000 ms. An unknown unit leaves
                                        // CheckCycle unchanged.
                                        switch (dt.Rows[i]["value_S"].ToString())
                                        {
                                            case "MS": Logic.Processor.DavinciManagement.Instance.CheckCycle = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString()); break;
                                            case "S": Logic.Processor.DavinciManagement.Instance.CheckCycle = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString()) * 1000; break;
                                            case "M": Logic.Processor.DavinciManagement.Instance.CheckCycle = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString()) * 1000 * 60; break;
                                            case "H": Logic.Processor.DavinciManagement.Instance.CheckCycle = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString()) * 1000 * 60 * 60; break;
                                        }
                                    }
                                    break;

                                case "UPDATE":
                                    if (dt.Rows[i]["code2"].ToString() == "PATH")
                                        Logic.Processor.Message.SPC.FLST.UpdatePath = dt.Rows[i]["value_s"].ToString();
                                    break;

                                case "DEL_CUR_PRODUCT_INFO":
                                    Logic.Processor.SPCManagement.Instance.DelCurProductTime = ExternalMethods.Int32(dt.Rows[i]["value_i"].ToString());
                                    break;

                                case "ALLOWABLE":
                                    try
                                    {
                                        if (dt.Rows[i]["code2"].ToString() == "QUANTITY")
                                        {
                                            // value_s is decrypted with Rijndael and parsed; only
                                            // a positive result is stored. A decryption or parse
                                            // failure, or a missing RGST handler, lands in the
                                            // catch and is logged.
                                            var qty = ExternalMethods.Int32(Rijndael.DecryptData(dt.Rows[i]["value_s"].ToString(), "<ENCRYPTION_KEY>"));
                                            if (qty > 0)
                                                ((RGST)MsgProcessor["RGST"]).AllowableQuantity = qty;
                                            else
                                                Logger.ERROR("Incorrect quantity allowed. - " + dt.Rows[i]["value_s"].ToString());
                                        }
                                    }
                                    catch { Logger.ERROR("Incorrect quantity allowed. - " + dt.Rows[i]["value_s"].ToString()); }
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes seconds, like the S9F9 row in ReloadInfo; for example, 15 becomes 15000 ms.
        /// </summary>
        public void SetS9F9TimeoutTime(long pValue)
        {
            Interlocked.Exchange(ref Instance.S9F9_TimeoutInterval, pValue * 1000);
        }

        /// <summary>
        /// Returns the value read back from FTPChecker after setting it.
        /// </summary>
        public long SetFtpTimeoutTime(long pValue)
        {
            FTPChecker.Instance.FtpTimeoutTime = pValue;
            return FTPChecker.Instance.FtpTimeoutTime;
        }

        public void SetFtpCheckDir(string pValue)
        {
            FTPChecker.Instance.FtpCheckDir = pValue;
        }

        /// <summary>
        /// Uses the same unit table as the CYCLE row; an unknown pType changes nothing.
        /// </summary>
        public void SetDavinciCycle(string pType, long pValue)
        {
            switch (pType)
            {
                case "MS": Logic.Processor.DavinciManagement.Instance.CheckCycle = pValue; break;
                case "S": Logic.Processor.DavinciManagement.Instance.CheckCycle = pValue * 1000; break;
                case "M": Logic.Processor.DavinciManagement.Instance.CheckCycle = pValue * 1000 * 60; break;
                case "H": Logic.Processor.DavinciManagement.Instance.CheckCycle = pValue * 1000 * 60 * 60; break;
            }
        }

        public void SetAllowableQuantity(long pValue)
        {
        }

        /// <summary>
        /// Any pType other than "SPC" or "DAVINCI" is ignored.
        /// </summary>
        public void SetBackupDay(string pType, long pValue)
        {
            switch (pType)
            {
                case "SPC":
                    {
                        Logic.Processor.SPCManagement.Instance.BackupDay = pValue;
                        break;
                    }
                case "DAVINCI":
                    {
                        Logic.Processor.DavinciManagement.Instance.BackupDay = pValue;
                        break;
                    }
            }
        }

        public void SetDavinciShareFolder(string pValue)
        {
            Logic.Processor.DavinciManagement.Instance.ShareFolder = pValue;
        }

        public void SetDelCurProductTime(int pValue)
        {
            Logic.Processor.SPCManagement.Instance.DelCurProductTime = pValue;
        }

        /// <summary>
        /// Applies the value to every equipment connection in parallel. It returns null on success,
        /// or the exception message if any call fails.
        /// </summary>
        public string SetTCPAliveTimeoutTime(long pValue)
        {
            try
            {
                Requestors.AsParallel().ForAll(_u => _u.Value.SetAliveSecond(pValue));
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Stops the mode's helper services, then cancels the token so BGWorker exits; IsComplete
        /// becomes true once that loop has ended and no entry-point call is still running.
        /// </summary>
        public void Stop()
        {
            if (this.SystemType == 1)
            {
                FTPChecker.Instance.Stop();
            }
            else
            {
                Logic.Processor.SPCManagement.Instance.Stop();
                Logic.Processor.DavinciManagement.Instance.Stop();   // for davinci log dispatcher.
            }
            mCtx?.Cancel();
        }

        /// <summary>
        /// Handles a request that got no reply in time. For RREQ in mode 1, it records a ROSTimeout
        /// history row, deletes the current product, and notifies the equipment; in the dispatcher
        /// mode it asks Dispatcher to restore the file's state. For S6F25 or S6F75, mode 1 sends
        /// RETO to the review PC named in the message, and the dispatcher mode sends S9F9 back to
        /// pUser.
        /// </summary>
        public void Timeout(Common pUser, string srcMessage)
        {
            try
            {
                System.Threading.Interlocked.Increment(ref this.TaskCount);
                if (srcMessage.StartsWith("RREQ") == true)
                {
                    Queries.QueryStruct query = null;

                    if (Engine.Instance.SystemType == 1)
                    {
                        string loc_id = ExternalMethods.Parsing(srcMessage, "LOC_ID");
                        string eqp_id = ExternalMethods.Parsing(srcMessage, "EQP_ID");
                        string lot_id = ExternalMethods.Parsing(srcMessage, "LOT_ID");
                        string tray_id = ExternalMethods.Parsing(srcMessage, "TRAY_ID");
                        string product_id = ExternalMethods.Parsing(srcMessage, "PRODUCT_ID");

                        query = Queries.InsertHistProduct(this, ErrorCodes.ROSTimeout, lot_id, tray_id, product_id, eqp_id);
                        // The delete is still attempted when the history insert affects no rows,
                        // unlike BGWorker, which deletes only after a successful insert.
                        if (Engine.Instance.DBManagement.Execute(query, 3) <= 0)
                        {
                            Instance.Logger.ERROR("DB Inert result 0. " + query.Query);
                        }

                        query = Queries.DeleteCurProduct(this, lot_id, tray_id, product_id, eqp_id);

                        if (Engine.Instance.DBManagement.Execute(query, 3) <= 0)
                        {
                            Instance.Logger.ERROR("DB Inert result 0. " + query.Query);
                        }

                        if (Requestors.TryGetValue(eqp_id, out Common eqp_user) && eqp_user != null)
                        {
                            // The reviewer fields come from pUser, the review-PC connection whose
                            // RREQ timed out.
                            eqp_user.Request(6, 75, loc_id, $"EQP_ID={eqp_id} PRODUCT_ID={product_id} " +
                                                                     $"REVIEWPC_NAME={pUser.Name} REVIEWPC_IP={pUser.IP} REVIEWER_ID={pUser.ID} " +
                                                                     $"END_CD={ErrorCodes.ROSTimeout} LOT_ID={lot_id} TRAY_ID={tray_id}", this.S9F9_TimeoutInterval);
                        }
                    }
                    else
                    {
                        string filename = ExternalMethods.Parsing(srcMessage, "J_FILE_NAME");
                        string imgcreatetime = ExternalMethods.Parsing(srcMessage, "IMG_CREATE_TIME");
                        string cellid = ExternalMethods.Parsing(srcMessage, "CELL_ID");
                        string uuid = ExternalMethods.Parsing(srcMessage, "UUID");

                        if (Processor.Dispatcher.Instance.RestoreState(null, filename, imgcreatetime, cellid, uuid) <= 0)
                        {
                            Instance.Logger.ERROR($"RREQ Timeout으로 인해 {filename} {imgcreatetime} {cellid} insp_state null 처리 시도 했으나 결과 실패.");
                        }
                        else
                        {
                            Instance.Logger.ERROR($"RREQ Timeout으로 인해 {filename} {imgcreatetime} {cellid} insp_state null 처리.");
                        }
                    }
                }
                else if (srcMessage.StartsWith("MSG=S6F25 ")
                        || srcMessage.StartsWith("MSG=S6F75 "))
                {
                    if (Engine.Instance.SystemType == 1)
                    {
                        if (Instance.JPCUsers.TryGetValue(ExternalMethods.Parsing(srcMessage, "REVIEWPC_IP"), out Common jpc_user) && jpc_user != null)
                        {
                            jpc_user.Request("RETO", "RTN_CD=1 EQP_ID=" + ExternalMethods.Parsing(srcMessage, "EQP_ID")
                                                                   + " PRODUCT_ID=" + ExternalMethods.Parsing(srcMessage, "PRODUCT_ID"), this.S9F9_TimeoutInterval);
                        }
                    }
                    else
                    {
                        // The transaction id is zero-padded to ten digits, so 42 becomes
                        // "0000000042". INSPECTION_EQP_ID repeats LOC_ID.
                        pUser.Send($"MSG=S9F9 LOC_ID={ExternalMethods.Parsing(srcMessage, "LOC_ID")} TRNX_ID={pUser.Trnx_ID.ToString().PadLeft(10, '0')} INSPECTION_EQP_ID={ExternalMethods.Parsing(srcMessage, "LOC_ID")} "
                        + $"FILE_NAME={ExternalMethods.Parsing(srcMessage, "FILE_NAME")} COUNT={ExternalMethods.Parsing(srcMessage, "COUNT")} TIME={DateTime.Now.ToString("yyyyMMdd_HH:mm:ss")} ");
                    }
                }
            }
            catch (Exception ex) { Logger?.ERROR(ex.Message + "\r\n" + srcMessage); }
            finally { System.Threading.Interlocked.Decrement(ref this.TaskCount); }
        }

        /// <summary>
        /// True when no entry-point call is running and the background loop is not running; in the
        /// dispatcher mode the loop never starts, so only TaskCount matters.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return Interlocked.Read(ref this.TaskCount) == 0 && !mBGWorking;
            }
        }
    }
}
