/*
 * Starts and shuts down the server application as its WinForms application context. The
 * constructor loads configuration, then the logger, then opens the database on the first address
 * with a fallback to the second. It then reads the stored log level, optionally resets state
 * tables, creates the main form and starts the listening agents, logic and watchdog. Closing the
 * main form is refused unless a debugger is attached or IsExit is set, and after that the
 * components stop in a fixed order that ends with the loggers. Other private methods push a file
 * over a WebSocket and wait for a status reply, and reshape product rows between a table and JSON
 * before bulk-inserting them.
 */
using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using PELRIMEX.Information;
using PELRIMEX.Processor;
using PELRIMEX.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PELRIMEX.Processor
{
    /// <summary>
    /// Keeps itself in a static singleton so other code, such as the logger's SetLevel, can reach
    /// the main form through Manager.Instance.
    /// </summary>
    class Manager : ApplicationContext
    {
        /// <summary>
        /// The dictionary, list and lock object are static, so every subclass and every instance
        /// shares one copy; CCCCCC does nothing at this level.
        /// </summary>
        internal class ClsSource
        {
            public static Dictionary<string, List<int>> keyValuePairs = new Dictionary<string, List<int>>();
            public static List<string> lstCol = new List<string>();
            public static object thisLock = new object();
            public virtual void CCCCCC(string idx) { }
        }
        /// <summary>
        /// ClsA and ClsB each override CCCCCC to write idx as an INFO log entry.
        /// </summary>
        internal class ClsA : ClsSource
        {
            public override void CCCCCC(string idx)
            {
                LogManagement.Instance.INFO(idx);
            }
        }
        internal class ClsB : ClsSource
        {
            public override void CCCCCC(string idx)
            {
                LogManagement.Instance.INFO(idx);
            }
        }

        private static Manager mInstance;
        internal static Manager Instance { get => mInstance; }

        /// <summary>
        /// When true, closing the main form goes on to a full shutdown instead of being cancelled.
        /// </summary>
        internal bool IsExit = false;

        internal Manager()
        {
            try
            {
                // Published before anything else, so code that runs during start-up can already
                // reach Manager.Instance.
                mInstance = this;

                // Configuration loads first because LogManagement.Init reads the log path and the
                // logger XML from it.
                Config.Init();
                LogManagement.Init();

                /// DB Data Load
                /// 1. 프로세서에 매니지먼트 클래스 정의.
                /// 2. 싱글턴으로 DB를 접속하는 엔진 및 리더 라이터 생성. ( 서비스 주소 입력 및 로그 정보 입력 )
                DBManagement.Instance.Address1 = Config.DBAddress1;
                DBManagement.Instance.Address2 = Config.DBAddress2;
                // Address starts on the first server; the catches below switch it to the second.
                DBManagement.Instance.Address = Config.DBAddress1;
                DBManagement.Instance.UserID = Config.DBID;
                DBManagement.Instance.Password = Config.DBPass;
                DBManagement.Instance.DBName = Config.DBName;
                try
                {
                    // A failure to open within the timeout is logged and moves Address to the
                    // second server; all six catches do the same and differ only in the exception
                    // type they catch.
                    DBManagement.Instance.Open(3000);
                }
                catch (TimeoutException te)
                {
                    LogManagement.Instance.ERROR(te.Message);
                    DBManagement.Instance.Address = Config.DBAddress2;
                }
                catch (InvalidOperationException ioe)
                {
                    LogManagement.Instance.ERROR(ioe.Message);
                    DBManagement.Instance.Address = Config.DBAddress2;
                }
                catch (TaskCanceledException tce)
                {
                    LogManagement.Instance.ERROR(tce.Message);
                    DBManagement.Instance.Address = Config.DBAddress2;
                }
                catch (OperationCanceledException oe)
                {
                    LogManagement.Instance.ERROR(oe.Message);
                    DBManagement.Instance.Address = Config.DBAddress2;
                }
                catch (System.Data.SqlClient.SqlException sqle)
                {
                    LogManagement.Instance.ERROR(sqle.Message);
                    DBManagement.Instance.Address = Config.DBAddress2;
                }
                catch (Exception e)
                {
                    LogManagement.Instance.ERROR(e.Message);
                    DBManagement.Instance.Address = Config.DBAddress2;
                }
                // Retries once on the second address when the first attempt failed; this call sits
                // outside the inner try, so a second failure reaches the outer catch and ends
                // start-up.
                if (!DBManagement.Instance.IsOpen)
                {
                    DBManagement.Instance.Open(3000);
                }

                // The stored level is applied only when it is a non-empty integer within the
                // enum's range, as in SetLevel; a non-numeric or out-of-range value leaves the
                // level that came from configuration.
                string logLevel = DBManagement.Instance.GetValue(Queries.LogLevel, 0);
                if (logLevel.Length > 0 && int.TryParse(logLevel, out int level) && level >= 0 && level < Enum.GetValues(typeof(DOBS.Framework.Loggers.eLevel)).Length)
                {
                    LogManagement.Instance.WriteLevel = (DOBS.Framework.Loggers.eLevel)level;
                }

                // For system type 1, three initialisation queries run before any agent or form
                // exists.
                if (Config.SystemType == 1)
                {
                    DBManagement.Instance.Execute(Queries.InitReviewPCState, 3);
                    DBManagement.Instance.Execute(Queries.InitEqpState, 3);
                    DBManagement.Instance.Execute(Queries.InitUserState, 3);
                }

                // The form is created and its closing handler attached before the agents start, so
                // the close guard is in place for the whole run.
                MainForm = new FrmMain();
                MainForm.FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
                ((FrmMain)MainForm).UpdateDBAddress(DBManagement.Instance.Address, true);
                if(Config.SystemType == 1)
                {
                    // Ports are assigned before Load and Start; the requestor agent is configured
                    // and started only for system type 1, while the JPC agent always is.
                    RequestorAgent.Instance.ListeningPort = 4700;
                }
                JPCAgent.Instance.ListeningPort = 4750;
                LogicManagement.Instance.Load();
                if (Config.SystemType == 1)
                {
                    RequestorAgent.Instance?.Start();
                }
                JPCAgent.Instance?.Start();
                // The watchdog is started after the agents and the logic.
                WatchdogManagement.Instance?.Start();
                Application.ApplicationExit += Application_ApplicationExit;
            }
            catch (Exception e)
            {
                // Any start-up failure, including a second failed database open, is logged, the
                // logger is stopped, the message is shown, and the process is ended outright by
                // Environment.Exit.
                LogManagement.Instance.ERROR(e.Message);
                LogManagement.Instance.Stop();
                MessageBox.Show($"{e.Message}\r\n\r\n시스템을 기동할 수 없습니다.", "Error");
                Application.Exit();
                Environment.Exit(Environment.ExitCode);
            }
        }
        
        /// <summary>
        /// Cancels every close request unless a debugger is attached or IsExit is already true.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {

            ///종료키를 이용해 종료를 시도하였을때 확인.
            /// true: 종료하지 않음.
            /// false: 종료함.

            if (Debugger.IsAttached || IsExit)
            {
                // Setting the flag lets any later close request pass straight through.
                IsExit = true;
                // Stops the watchdog, the requestor (type 1 only), the JPC agent, the logic and
                // the database in that order; the loggers stop last, so logging stays available to
                // each step before them.
                WatchdogManagement.Instance.Stop();
                if (Config.SystemType == 1)
                {
                    RequestorAgent.Instance.Stop();
                }
                JPCAgent.Instance.Stop();
                LogicManagement.Instance.Release();
                DBManagement.Instance.Close();

                DOBS.Framework.Loggers.Stop();
            }
            else
            {
                e.Cancel = true;
            }
        }


        /// <summary>
        /// Connects to a fixed WebSocket endpoint, sends one file base64-encoded inside a JSON
        /// object, and waits up to ten seconds for the reply that Receive interprets. The name sent
        /// is ROS_, pEqpID, an underscore and the local time as 14 digits in yyyyMMddHHmmss form.
        /// </summary>
        private async void SendType2(string pEqpID, DOBS.Framework.DB.MSSQL.Engine db)
        {
            string fileName = $"ROS_{pEqpID}_{DateTime.Now.ToString("yyyyMMddHHmmss")}.json";
            try
            {
                using (ClientWebSocket ws = new ClientWebSocket())
                {
                    Uri serverUri = new Uri("ws://192.168.123.141:8084/ROS_send");
                    using (var cts = new CancellationTokenSource())
                    {
                        try
                        {
                            // The connect is started and given one second; if the socket is still
                            // not open, the token is cancelled, and errors here are swallowed, so
                            // the send block below does nothing when the connection failed.
                            ws.ConnectAsync(serverUri, cts.Token);
                            Thread.Sleep(1000);
                            if (ws.State != WebSocketState.Open)
                            {
                                cts.Cancel();
                                
                            }
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception) { }
                    }
                    try
                    {
                        if (ws.State == WebSocketState.Open)
                        {
                            // DATA carries the file's bytes as base64 and FILE_NAME the generated
                            // name; the JSON text goes out as a single binary message.
                            var b64 = Convert.ToBase64String(File.ReadAllBytes(@"D:\FTP_Dir\TestJson4.json"));
                            var tmpJson = JObject.FromObject(new
                            {
                                FILE_NAME = fileName,
                                DATA = b64
                            });
                            ArraySegment<byte> buff = new ArraySegment<byte>(Encoding.UTF8.GetBytes(tmpJson.ToString()));

                            // Receive starts before the send, so the reply is already awaited when
                            // it arrives.
                            Task receiveTask = Receive(ws, fileName);
                            await ws.SendAsync(buff, WebSocketMessageType.Binary, true, CancellationToken.None);

                            // Waits at most 10000 ms for the reply; the close follows whether or
                            // not Receive has finished.
                            receiveTask.Wait(10000);
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        }
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation closes the socket if it is still open and then
                        // propagates, and the outer catch rethrows it again.
                        MessageBox.Show("CCC");
                        if (ws.State == WebSocketState.Open)
                            ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Other errors are shown to the user and end the method.
                        MessageBox.Show(ex.Message);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Reads messages while the socket is Open or CloseSent and returns true only for a binary
        /// reply whose RTN_CD is OK; a close frame, a non-OK reply, a socket that stops, or any
        /// exception gives false.
        /// </summary>
        private async Task<bool> Receive(ClientWebSocket socket, string fileName)
        {
            WebSocketReceiveResult result = null;
            try
            {
                // Each read takes up to 65,536 bytes, and the body is parsed as a flat
                // string-to-string JSON object before its message type is checked.
                var rB = new byte[1024 * 64];
                while ((socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent))
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(rB), CancellationToken.None);
                    Dictionary<string, string> resValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(rB, 0, result.Count));
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The close description is base64 text; it is decoded as UTF-8 and logged
                        // with the file name.
                        var tmp = Convert.FromBase64String(result.CloseStatusDescription);
                        var errMsg = Encoding.UTF8.GetString(tmp, 0, tmp.Length);
                        LogManagement.Instance.ERROR($"{fileName} - {errMsg}");
                        return false;
                    }
                    else if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        if(resValue["RTN_CD"] != "OK")
                        {
                            // ERR_MSG is decoded from base64 twice, because the first result is
                            // itself base64 text.
                            rB = Convert.FromBase64String(resValue["ERR_MSG"]);
                            var tmpMsg = Convert.FromBase64String(Encoding.UTF8.GetString(rB));
                            var errMsg = Encoding.UTF8.GetString(tmpMsg);
                            LogManagement.Instance.ERROR($"{fileName} - {errMsg}");
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
                // Reached only when the socket stops being open; text messages loop on to the next
                // read.
                return false;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes current product rows to a JSON file with a reshaped set of columns, then loads
        /// another JSON file into a fixed schema and bulk-inserts it in batches.
        /// </summary>
        private void TestJson()
        {
            try
            {
                string sqlStr = "select * from tb_cur_product";
                using (var dataTable = DBManagement.Instance.GetData(sqlStr))
                {
                    // Columns.Remove throws when a named column is absent, and the catch at the
                    // end logs that.
                    dataTable.Columns.Remove(dataTable.Columns["j_file_name"]);
                    dataTable.Columns.Remove(dataTable.Columns["insp_state"]);
                    dataTable.Columns.Remove(dataTable.Columns["insp_start"]);
                    dataTable.Columns.Remove(dataTable.Columns["insp2_end_cd"]);
                    dataTable.Columns.Remove(dataTable.Columns["insp3_user"]);
                    dataTable.Columns.Remove(dataTable.Columns["insp3_time"]);
                    dataTable.Columns.Remove(dataTable.Columns["insp3_judge"]);
                    dataTable.Columns.Remove(dataTable.Columns["insp3_end_cd"]);
                    dataTable.Columns.Remove(dataTable.Columns["insp3_ng_cause"]);
                    dataTable.Columns.Remove(dataTable.Columns["insert_time"]);
                    dataTable.Columns.Remove(dataTable.Columns["update_time"]);
                    dataTable.Columns["insp2_user"].ColumnName = "insp_user";
                    dataTable.Columns["insp2_time"].ColumnName = "insp_time";
                    dataTable.Columns["insp2_judge"].ColumnName = "insp_judge";
                    dataTable.Columns["insp2_ng_cause"].ColumnName = "insp_reason";
                    // Uppercasing comes after the renames, so insp2_user ends up as INSP_USER.
                    for (int idx = 0; idx < dataTable.Columns.Count; idx++)
                    {
                        dataTable.Columns[idx].ColumnName = dataTable.Columns[idx].ColumnName.ToUpper();
                    }
                    // Moves the five key columns to the front in this order; the other columns
                    // keep their relative order after them.
                    dataTable.Columns["VISION_TYPE"].SetOrdinal(0);
                    dataTable.Columns["IMG_CREATE_TIME"].SetOrdinal(1);
                    dataTable.Columns["EQP_ID"].SetOrdinal(2);
                    dataTable.Columns["LOT_ID"].SetOrdinal(3);
                    dataTable.Columns["CELL_ID"].SetOrdinal(4);
                    using (StreamWriter sw = new StreamWriter(@"D:\FTP_Dir\CvtTestJson.json", false, Encoding.UTF8))
                    {
                        // Newtonsoft writes the DataTable as a JSON array with one object per row.
                        sw.Write(JsonConvert.SerializeObject(dataTable, Formatting.Indented));
                        sw.Close();
                    }

                    using (StreamReader sr = new StreamReader(@"D:\FTP_Dir\TestJson3.json", Encoding.UTF8))
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        // Column types of the parsed table are inferred from the JSON values, so
                        // numeric fields are converted through ToString to fit the typed columns
                        // whatever type was parsed.
                        using (var tmpTable = (DataTable)JsonConvert.DeserializeObject(sr.ReadToEnd(), typeof(DataTable)))
                        {
                            sw.Stop();
                            // Schema for the bulk insert: the first block of columns is filled
                            // from the JSON, the inspection columns stay empty, and INSERT_TIME is
                            // stamped per row.
                            using (var tmpData = new DataTable("tb_cur_product"))
                            {
                                tmpData.Columns.Add("J_FILE_NAME", typeof(string));
                                tmpData.Columns.Add("IMG_CREATE_TIME", typeof(string));
                                tmpData.Columns.Add("CELL_ID", typeof(string));
                                tmpData.Columns.Add("VISION_TYPE", typeof(string));
                                tmpData.Columns.Add("EQP_ID", typeof(string));
                                tmpData.Columns.Add("LOT_ID", typeof(string));
                                tmpData.Columns.Add("DEFECT_CAMERA_LOCATION", typeof(string));
                                tmpData.Columns.Add("DEFECT_CAMARA_NUMBER", typeof(int));
                                tmpData.Columns.Add("DEFECT_SCREEN_NUMBER", typeof(int));
                                tmpData.Columns.Add("IMAGE_JUDGE", typeof(string));
                                tmpData.Columns.Add("CELL_FINAL_JUDGE", typeof(string));
                                tmpData.Columns.Add("UUID", typeof(string));
                                tmpData.Columns.Add("PATHNNAME", typeof(string));
                                tmpData.Columns.Add("FOLDERPATH", typeof(string));
                                tmpData.Columns.Add("FILENAME", typeof(string));
                                tmpData.Columns.Add("SCORE", typeof(double));
                                tmpData.Columns.Add("RANK", typeof(int));
                                tmpData.Columns.Add("COL1", typeof(string));
                                tmpData.Columns.Add("COL2", typeof(string));
                                tmpData.Columns.Add("FLAG", typeof(string));
                                tmpData.Columns.Add("BBOX", typeof(string));
                                tmpData.Columns.Add("INSP_STATE", typeof(string));
                                tmpData.Columns.Add("INSP_STEP", typeof(byte));
                                tmpData.Columns.Add("INSP2_USER", typeof(string));
                                tmpData.Columns.Add("INSP2_TIME", typeof(DateTime));
                                tmpData.Columns.Add("INSP2_JUDGE", typeof(string));
                                tmpData.Columns.Add("INSP2_END_CD", typeof(short));
                                tmpData.Columns.Add("INSP2_NG_CAUSE", typeof(string));
                                tmpData.Columns.Add("INSP3_USER", typeof(string));
                                tmpData.Columns.Add("INSP3_TIME", typeof(DateTime));
                                tmpData.Columns.Add("INSP3_JUDGE", typeof(string));
                                tmpData.Columns.Add("INSP3_END_CD", typeof(short));
                                tmpData.Columns.Add("INSP3_NG_CAUSE", typeof(string));
                                tmpData.Columns.Add("INSERT_TIME", typeof(DateTime));
                                tmpData.Columns.Add("UPDATE_TIME", typeof(DateTime));
                                for (int idx = 0; idx < tmpTable.Rows.Count; idx++)
                                {
                                    var tmpRow = tmpData.NewRow();
                                    tmpRow["J_FILE_NAME"] = "TestJson.json";
                                    tmpRow["IMG_CREATE_TIME"] = tmpTable.Rows[idx]["IMG_CREATE_TIME"];
                                    tmpRow["CELL_ID"] = tmpTable.Rows[idx]["CELL_ID"];
                                    tmpRow["VISION_TYPE"] = tmpTable.Rows[idx]["VISION_TYPE"];
                                    tmpRow["EQP_ID"] = tmpTable.Rows[idx]["EQP_ID"];
                                    tmpRow["LOT_ID"] = tmpTable.Rows[idx]["LOT_ID"];
                                    tmpRow["DEFECT_CAMERA_LOCATION"] = tmpTable.Rows[idx]["DEFECT_CAMERA_LOCATION"].ToString();
                                    tmpRow["DEFECT_CAMARA_NUMBER"] = tmpTable.Rows[idx]["DEFECT_CAMARA_NUMBER"].ToString().Int32();
                                    tmpRow["DEFECT_SCREEN_NUMBER"] = tmpTable.Rows[idx]["DEFECT_SCREEN_NUMBER"].ToString().Int32();
                                    tmpRow["IMAGE_JUDGE"] = tmpTable.Rows[idx]["IMAGE_JUDGE"];
                                    tmpRow["CELL_FINAL_JUDGE"] = tmpTable.Rows[idx]["CELL_FINAL_JUDGE"];
                                    tmpRow["UUID"] = tmpTable.Rows[idx]["UUID"];
                                    tmpRow["PATHNNAME"] = tmpTable.Rows[idx]["PATHNNAME"];
                                    tmpRow["FOLDERPATH"] = tmpTable.Rows[idx]["FOLDERPATH"];
                                    tmpRow["FILENAME"] = tmpTable.Rows[idx]["FILENAME"];
                                    tmpRow["SCORE"] = double.Parse(tmpTable.Rows[idx]["SCORE"].ToString());
                                    tmpRow["RANK"] = tmpTable.Rows[idx]["RANK"].ToString().Int32();
                                    tmpRow["COL1"] = tmpTable.Rows[idx]["COL1"];
                                    tmpRow["COL2"] = tmpTable.Rows[idx]["COL2"];
                                    tmpRow["FLAG"] = tmpTable.Rows[idx]["FLAG"];
                                    tmpRow["BBOX"] = tmpTable.Rows[idx]["BBOX"];
                                    tmpRow["INSERT_TIME"] = DateTime.Now;
                                    tmpData.Rows.Add(tmpRow);

                                    // Flushes every 10000 rows and clears the buffer; with 25000
                                    // rows, two batches of 10000 go here and the last 5000 go in
                                    // the final flush below.
                                    if (tmpData.Rows.Count % 10000 == 0)
                                    {
                                        sw.Reset();
                                        sw.Start();
                                        DBManagement.Instance.Bulk(tmpData);
                                        sw.Stop();
                                        tmpData.Rows.Clear();
                                    }
                                }
                                // Writes the remaining partial batch, if there is one.
                                if (tmpData.Rows.Count > 0)
                                {
                                    sw.Reset();
                                    sw.Start();
                                    DBManagement.Instance.Bulk(tmpData);
                                    sw.Stop();
                                }
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a missing column or an unreadable file, is logged through
                // the exception overload.
                LogManagement.Instance.ERROR(ex);
            }
        }

        private void Application_ApplicationExit(object sender, EventArgs e)
        {
        }
    }
}
