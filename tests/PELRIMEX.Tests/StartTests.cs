/*
 * End-to-end checks against one running program shared through the Program collection fixture. The
 * first test builds SQL through the logic layer's query methods and runs it on the PostgreSQL
 * database, checking the results. The others drive the command box, a review PC connection on port
 * 4750, an equipment connection on port 4700 and a standalone listener, then assert on database
 * rows, form controls and the replies. The database singleton and the form are shared by all
 * tests, so each test clears or seeds the rows it reads before it acts.
 */
using PELRIMEX.Logic;
using PELRIMEX.Logic.Processor.Message;
using PELRIMEX.Logic.Processor.Message.NFF;
using PELRIMEX.Logic.Processor.Message.SPC;
using PELRIMEX.Processor;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;
using LogicQueries = PELRIMEX.Logic.Queries;

namespace PELRIMEX.Tests
{
    /// <summary>
    /// Tests in this collection share one ProgramFixture and do not run in parallel with each
    /// other, so they can change global state such as the log level.
    /// </summary>
    [Collection("Program")]
    public class StartTests
    {
        /// <summary>
        /// Finds form controls by name and runs delegates through OnForm, which returns the
        /// delegate's result to the test.
        /// </summary>
        private readonly ProgramFixture mProgram;

        public StartTests(ProgramFixture pProgram) => mProgram = pProgram;

        private static DBManagement DB => DBManagement.Instance;

        [Fact]
        public void Given_TSQL_runs_on_PostgreSQL_after_the_rewrite()
        {
            // Emptying these tables first keeps the row counts and the first row below exact.
            DB.Execute("delete from tb_user_hist; delete from tb_user; delete from tb_cur_product");
            // Thirteen users are inserted, one more than the query returns, so a count of 12 shows
            // the row limit is applied.
            for (int i = 0; i < 13; i++)
            {
                // The column name group is a reserved word in PostgreSQL, so it has to be
                // double-quoted.
                DB.Execute($"insert into tb_user(user_id, password, \"group\", state) values('U{i:00}', 'pw', 1, 'N')");
                // User i logs in i minutes ago, so U00 is the newest and U12 the oldest; the first
                // returned row being U00 shows the rows are ordered by time, newest first.
                DB.Execute($"insert into tb_user_hist(txn_time, user_id, state, ip) values(localtimestamp - interval '{i} minute', 'U{i:00}', 'Y', '127.0.0.20')");
            }
            // select top 12 ... a.[group] ... order by
            var users = DB.GetData(LogicQueries.SelectUserList(new LINK(), "127.0.0.20"));
            Assert.Equal(12, users.Rows.Count);
            Assert.Equal("U00", users.Rows[0]["user_id"]);
            // exec dbo.updatelive, dateadd(second, -50, SYSDATETIME())
            DB.Execute(LogicQueries.UpdateUser(new LOGN(), "U01", "127.0.0.20"));
            DB.Execute(LogicQueries.UpdateUser(new LINK(), "U01"));
            Assert.Equal("127.0.0.20", DB.GetValue(LogicQueries.SelectLoginIP(new LOGN(), "U01")));
            // CONVERT(CHAR(19), isnull(..., dateadd(day, -60, SYSDATETIME())), 120)
            DB.Execute("delete from tb_dispatch_eqp; delete from tb_review_pc");
            DB.Execute("insert into tb_review_pc(review_pc_ip, id, state) values('127.0.0.20', 'RPC20', 'N')");
            DB.Execute("insert into tb_dispatch_eqp(eqp_id, review_pc_ip) values('EQ20', '127.0.0.20')");
            var dispatch = DB.GetData(LogicQueries.SelectDispatching(new S6F21(), "EQ20"));
            Assert.Equal("U01", dispatch.Rows[0]["user_id"]);
            // The pattern needs exactly 19 characters in the form yyyy-MM-dd HH:mm:ss, the width
            // the CHAR(19) style-120 conversion produces.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", dispatch.Rows[0]["live_time"].ToString());
            // [filename], [rank], delete tb_x where, with(nolock), convert(datetime, '...')
            Assert.Equal(1, DB.Execute(LogicQueries.InsertSkipHist(new SKIP(), "U01", "F.json", "INSP1", "DLNG")));
            DB.Execute(LogicQueries.DeleteUserDispatchRule(new LOGN(), "U01"));
            // With no rows for this file, the count comes back as the string "0".
            Assert.Equal("0", DB.GetValue(LogicQueries.SelectCompleteWork(new HOLD(), "F.json", "INSP1", "DLNG")));
            Assert.Equal(1, DB.Execute(LogicQueries.InsertDavinciHist(PELRIMEX.Logic.Processor.DavinciManagement.Instance, "2023-03-15 09:00:00", "F.json", 3, 3, "OK")));
        }

        [Fact]
        public void A_command_is_answered_logged_and_stored()
        {
            // The newest log entry is at index 0 of this list, and the command text is in its
            // second column.
            var log = mProgram.Control<ListView>("lstLog");
            var box = mProgram.Control<TextBox>("txtCommander");
            try
            {
                // Filling the box before processing lets the test show that processing a command
                // clears it.
                mProgram.OnForm(() => { box.Text = "loglevel 2"; CmdManagement.Instance.Process("loglevel 2"); return 0; });
                Assert.Equal("2", DB.GetValue(PELRIMEX.Processor.Queries.LogLevel));
                // Level 2 maps to WARN in the logger's level enum.
                Assert.Equal(DOBS.Framework.Loggers.eLevel.WARN, LogManagement.Instance.WriteLevel);
                Assert.Contains("loglevel 2", mProgram.OnForm(() => log.Items[0].SubItems[1].Text));
                Assert.Equal("", mProgram.OnForm(() => box.Text));
                // The log file written most recently is the one that received this command.
                string file = Directory.GetFiles(LogManagement.Instance.FolderName).OrderBy(File.GetLastWriteTime).Last();
                Assert.Contains("Command [loglevel 2]", File.ReadAllText(file));

                mProgram.OnForm(() => { CmdManagement.Instance.Process("no such command"); return 0; });
                // An unknown command is logged at the top of the list in red.
                Assert.Equal(Color.Red, mProgram.OnForm(() => log.Items[0].ForeColor));

                // at level 4 nothing is logged, a failed update included
                mProgram.OnForm(() => { CmdManagement.Instance.Process("loglevel 4"); return 0; });
                // NOT VALID skips checking the existing rows, but any later update that sets
                // LOG_LEVEL to a value other than 4 fails.
                DB.Execute("alter table tb_enviroment add constraint level_4 check (code2 <> 'LOG_LEVEL' or value_i = 4) not valid");
                mProgram.OnForm(() => { LogManagement.Instance.SetLevel(2); return 0; });
                // The database update for level 2 fails on the constraint, and the level stays at
                // NONE, which is what level 4 maps to.
                Assert.Equal(DOBS.Framework.Loggers.eLevel.NONE, LogManagement.Instance.WriteLevel);

                string saved = Path.Combine(Path.GetTempPath(), "pelrimex-log.xml");
                LogManagement.Instance.Save(saved);
                Assert.StartsWith("<?xml", File.ReadAllText(saved), StringComparison.Ordinal);
            }
            finally
            {
                // The constraint is dropped first, because restoring level 1 needs the LOG_LEVEL
                // update to succeed. IF EXISTS covers a failure that happened before the
                // constraint was added.
                DB.Execute("alter table tb_enviroment drop constraint if exists level_4");
                mProgram.OnForm(() => { CmdManagement.Instance.Process("loglevel 1"); return 0; });
            }
        }

        [Fact]
        public void A_review_PC_message_reaches_the_engine_and_the_window_follows_the_connection()
        {
            DB.Execute("delete from tb_review_pc where review_pc_ip = '127.0.0.5'");
            DB.Execute("insert into tb_review_pc(review_pc_ip, id, state) values('127.0.0.5', 'RPC05', 'N')");
            var grid = mProgram.Control<DataGridView>("grdRPC");
            // Reads the connection grid on the form thread and looks for the row with this review
            // PC's address and ID.
            bool HasRow() => mProgram.OnForm(() => grid.Rows.Cast<DataGridViewRow>().Any(_r => (string)_r.Cells["ADDRESS"].Value == "127.0.0.5" && (string)_r.Cells["ID"].Value == "RPC05"));
            // With a linger time of zero, closing this socket resets the connection instead of
            // closing it normally. The client that follows uses the same port, so the listener has
            // to keep accepting after the reset.
            using (var reset = new System.Net.Sockets.TcpClient { LingerState = new System.Net.Sockets.LingerOption(true, 0) })
                reset.Connect(System.Net.IPAddress.Loopback, 4750);
            using (var client = new Client(4750, "127.0.0.5"))
            {
                // Send returns the transaction ID it used, and the LINK_R reply has to echo that
                // ID.
                string trnxID = client.Send("LINK");
                string answer = client.Receive("LINK_R");
                Assert.Contains($"TRNX_ID={trnxID}", answer);
                Assert.Contains("REVIEWPC_NAME=RPC05", answer);
                Assert.True(HasRow());
            }
            // Once the client is disposed, the row has to leave the grid within five seconds.
            Assert.True(SpinWait.SpinUntil(() => !HasRow(), 5000));
        }

        [Fact]
        public void A_listener_that_cannot_bind_fails_its_start()
        {
            // The listener is given an address that this host cannot bind, so Start has to throw
            // instead of failing silently.
            var server = new PELRIMEX.Tools.TCPServer { ListeningIP = "192.0.2.1", ListeningPort = 4799 };
            Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => server.Start());
        }

        [Fact]
        public void An_unanswered_request_reaches_Engine_Timeout()
        {
            using var reviewPC = new Client(4750, "127.0.0.6");
            // Port 4700 takes equipment connections; the S1F1/S1F2 exchange registers EQT1 with
            // RequestorAgent.
            using var equipment = new Client(4700);
            equipment.Send("MSG=S1F1 LOC_ID=L1", "EQP_ID=EQT1");
            equipment.Receive("MSG=S1F2");
            Assert.True(SpinWait.SpinUntil(() => RequestorAgent.Instance.Users.ContainsKey("EQT1"), 5000));

            // The equipment client never answers this request, so the engine's timeout path sends
            // RETO with RTN_CD=1 to the review PC named in REVIEWPC_IP.
            RequestorAgent.Instance.Users["EQT1"].Request(6, 25, "L1", "EQP_ID=EQT1 PRODUCT_ID=P1 REVIEWPC_IP=127.0.0.6", 200);

            string reto = reviewPC.Receive("RETO");
            Assert.Contains("RTN_CD=1 EQP_ID=EQT1 PRODUCT_ID=P1", reto);
        }
    }
}
