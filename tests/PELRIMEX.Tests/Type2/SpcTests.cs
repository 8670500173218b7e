/*
 * Checks the SPC+ reports by starting a Python WebSocket server script on port 8094, which writes
 * every report it receives into a temporary folder. The constructor clears that folder, waits
 * until the server accepts connections, and points SPCManagement at it. It then sets the retry
 * count and the product deletion delay and resets the tables involved. Tests trigger reports
 * through log-ons, complete cell groups or skips, then check the rows in tb_spc_hist and the
 * report files. Dispose stops the server so the next test can start its own on the same port.
 */
using PELRIMEX.Logic.Processor;
using PELRIMEX.Processor;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PELRIMEX.Tests.Type2
{
    /// <summary>SPC+ reports, to the stand-in server of stubs/SpcServer.</summary>
    [Collection("Dispatcher")]
    public sealed class SpcTests : IDisposable
    {
        /// <summary>
        /// Folder where the server script saves each report it receives, cleared before every test.
        /// </summary>
        private readonly string mReceived = Path.Combine(Path.GetTempPath(), "pelrimex-spc-test");
        private readonly Process mServer;

        public SpcTests(DispatcherFixture pProgram)
        {
            if (Directory.Exists(mReceived))
                Directory.Delete(mReceived, true);
            // The script path is resolved from the test output folder, five levels up.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SpcServer/spc_server.py");
            mServer = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{script} 8094 {mReceived}") { UseShellExecute = false });
            // Mono also lists TIME_WAIT sockets as listeners: wait until the server takes a connection.
            Assert.True(SpinWait.SpinUntil(() => Accepts(8094), 10000));
            SPCManagement.Instance.Address = "ws://127.0.0.1:8094/ROS_send";
            // The program drops a closed review PC a moment later, and refuses a log-on of its user until then.
            Assert.True(SpinWait.SpinUntil(() => Logic.Engine.Instance.JPCUsers.IsEmpty, 5000));
            // Two tries per report, so the failing test below finishes within its wait.
            SPCManagement.Instance.RetryCount = 2;
            // Sixty keeps the finished groups' rows for the duration of a test; setting it to 0
            // later lets them be deleted.
            SPCManagement.Instance.DelCurProductTime = 60;
            DB.Execute("delete from tb_user; delete from tb_cur_product; delete from tb_spc_hist; delete from tb_skip_data; delete from tb_del_reserve_cur_product; delete from tb_dispatch_rule");
            DB.Execute("insert into tb_user(user_id, password, \"group\") values('S1', 'pw', 1)");
        }

        public void Dispose()
        {
            // Waiting for the exit frees port 8094 before the next test's server starts.
            mServer.Kill();
            mServer.WaitForExit();
        }

        /// <summary>
        /// Returns true if a TCP connection to the local port succeeds; the probe connection is
        /// closed at once.
        /// </summary>
        private static bool Accepts(int pPort)
        {
            try
            {
                using var probe = new System.Net.Sockets.TcpClient("127.0.0.1", pPort);
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        private static DBManagement DB => DBManagement.Instance;

        /// <summary>
        /// The UUID joins G, the flag and the number: Cell("DONE", "0", "E") gives GDONE0. A null
        /// pState is written as SQL null.
        /// </summary>
        private static void Cell(string pFlag, string pNo, string pState) => DB.Execute("insert into tb_cur_product(j_file_name, img_create_time, cell_id, uuid, insp_eqp_id, flag, insp_state) "
            + $"values('G.json', '2023031509000{pNo}', 'C{pNo}', 'G{pFlag}{pNo}', 'INSP9', '{pFlag}', {(pState == null ? "null" : $"'{pState}'")})");

        [Fact]
        public void A_log_on_is_reported()
        {
            using var client = new Client(4750, "127.0.0.91");
            client.Ask("LOGN", "USER_ID=S1");
            // A log-on is recorded as a type 1 history row, and the server saves it as
            // LOGIN_S1_*.json.
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select rtn_cd from tb_spc_hist where type = 1") == "OK", 10000));
            string report = File.ReadAllText(Directory.GetFiles(mReceived, "LOGIN_S1_*.json").Single());
            Assert.Contains("\"USER_ID\":\"S1\"", report);
        }

        [Fact]
        public void A_complete_group_is_reported_once_then_refuses_HOLD_and_SKIP_and_its_rows_go()
        {
            // All cells of the DONE group are E, while OPEN still has a cell with no state, so
            // only DONE is complete.
            Cell("DONE", "0", "E");
            Cell("DONE", "1", "E");
            Cell("OPEN", "0", "E");
            Cell("OPEN", "1", null);
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select rtn_cd from tb_spc_hist where type = 2") == "OK", 10000));
            // The pause gives time for a second report; still having one row afterwards shows the
            // group is reported only once.
            Thread.Sleep(1500);
            Assert.Equal("INSP9 2 OK", DB.GetValue("select string_agg(concat_ws(' ', insp_eqp_id, img_cnt, rtn_cd), ',') from tb_spc_hist where type = 2"));
            string report = File.ReadAllText(Directory.GetFiles(mReceived, "ROS_INSP9_*.json").Single());
            Assert.Contains("\"UUID\":\"GDONE0\"", report);
            Assert.DoesNotContain("GOPEN", report);

            using var client = new Client(4750, "127.0.0.92");
            // Once a group has been reported, HOLD and SKIP on it are refused.
            Assert.Contains("Report completed", client.Ask("HOLD", "J_FILE_NAME=G.json EQP_ID=INSP9 FLAG=DONE UUID=GDONE0 IS_SET=1"));
            Assert.Contains("Report completed", client.Ask("SKIP", "USER_ID=S1 J_FILE_NAME=G.json EQP_ID=INSP9 FLAG=DONE"));

            Assert.Equal("0", client.Ask("SKIP", "USER_ID=S1 J_FILE_NAME=G.json EQP_ID=INSP9 FLAG=OPEN").Parsing("RTN_CD"));
            // Skipping the OPEN group completes it, so it is reported too and a second type 2 row
            // appears.
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select is_rpt_spc from tb_skip_data where flag = 'OPEN'") == "Y", 10000));
            Assert.Equal("2", DB.GetValue("select count(*) from tb_spc_hist where type = 2"));

            Assert.Equal("4", DB.GetValue("select count(*) from tb_cur_product"));
            SPCManagement.Instance.DelCurProductTime = 0;
            // With the delay at 0, the rows of both reported groups are deleted.
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select count(*) from tb_cur_product") == "0", 10000));
        }

        [Fact]
        public void With_the_server_down_the_tries_end_in_a_history_row_with_the_error()
        {
            // Nothing listens on this port, so both tries fail and a type 1 row is written with NG
            // and a non-empty error message.
            SPCManagement.Instance.Address = "ws://127.0.0.1:8095/ROS_send";
            using var client = new Client(4750, "127.0.0.93");
            client.Ask("LOGN", "USER_ID=S1");
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select rtn_cd from tb_spc_hist where type = 1") == "NG", 15000));
            Assert.NotEqual("", DB.GetValue("select err_msg from tb_spc_hist where type = 1"));
        }
    }
}
