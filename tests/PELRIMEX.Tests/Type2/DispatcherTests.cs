/*
 * Checks cell dispatch and the other review PC messages in system type 2, all on port 4750. The
 * constructor waits until no review PC user is left, then reseeds the users, the FTP host for
 * image paths and three cells of file F1.json: two with flag DLNG and one with OTHER. It then
 * reloads the engine's settings. The helpers LogOn, Body and State let each test log on with a
 * DLNG rule, echo a request's fields back, and read a cell's inspection state from the database.
 */
using PELRIMEX.Processor;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PELRIMEX.Tests.Type2
{
    /// <summary>Cell dispatch and its messages in system type 2.</summary>
    [Collection("Dispatcher")]
    public class DispatcherTests
    {
        /// <summary>
        /// Fields that name the DLNG cell group in HOLD and SKIP requests.
        /// </summary>
        private const string Group = "J_FILE_NAME=F1.json EQP_ID=INSP1 FLAG=DLNG";
        private readonly ProgramFixture mProgram;

        public DispatcherTests(DispatcherFixture pProgram)
        {
            mProgram = pProgram;
            // The program drops a closed review PC a moment later, and refuses a log-on of its user until then.
            Assert.True(SpinWait.SpinUntil(() => Logic.Engine.Instance.JPCUsers.IsEmpty, 5000));
            DB.Execute("delete from tb_user; delete from tb_cur_product; delete from tb_hist_product; delete from tb_dispatch_rule; delete from tb_skip_data; delete from tb_authority_key; delete from tb_reason; delete from tb_reason_bridge");
            DB.Execute("delete from tb_enviroment where code1 in ('FTP', 'UPDATE')");
            // The FTP row for DFS_CLU01 supplies the host and port that are put in front of a
            // cell's image path in IMG_FILE.
            DB.Execute("insert into tb_enviroment(code1, code2, value_s, value_i) values('FTP', 'DFS_CLU01', '127.0.0.1', 2121)");
            DB.Execute("insert into tb_user(user_id, password, \"group\") values('D1', 'pw', 1)");
            // Cell 0001 is inserted before 0000, so receiving CELL0000 first shows that dispatch
            // follows image time and not insertion order.
            Cell("0001", "DLNG");
            Cell("0000", "DLNG");
            Cell("0002", "OTHER");
            // Reloads settings so that the FTP row just inserted takes effect.
            Logic.Engine.Instance.ReloadInfo();
            Logic.Processor.SPCManagement.Instance.Address = "ws://127.0.0.1:1/";   // no report completes a group here
        }

        private static DBManagement DB => DBManagement.Instance;

        /// <summary>
        /// pNo is appended to a fixed time prefix, so a lower number means an earlier image time;
        /// uuid and cell_id are built from the same number.
        /// </summary>
        private static void Cell(string pNo, string pFlag) => DB.Execute("insert into tb_cur_product(j_file_name, img_create_time, cell_id, uuid, vision_type, eqp_id, insp_eqp_id, lot_id, pathnname, flag) "
            + $"values('F1.json', '2023031509000{pNo}', 'CELL{pNo}', 'U{pNo}', 'SEPA', 'EQ', 'INSP1', 'LOT1', '/pgh/DFS_CLU01/P/{pNo}.jpg', '{pFlag}')");

        /// <summary>
        /// Returns the inspection state as text, with a null state written as "null" so it can be
        /// compared with a string.
        /// </summary>
        private static string State(string pUUID) => DB.GetValue($"select coalesce(insp_state, 'null') from tb_cur_product where uuid = '{pUUID}'");

        /// <summary>
        /// Takes the fields after the TRNX_ID value up to " TIME=". For example, "RREQ
        /// TRNX_ID=0000000001 J_FILE_NAME=F1.json UUID=U0000 TIME=12:00:00.000" gives
        /// "J_FILE_NAME=F1.json UUID=U0000". A request without TRNX_ID makes IndexOf start at -1,
        /// which throws ArgumentOutOfRangeException.
        /// </summary>
        private static string Body(string pRequest) => pRequest.Substring(pRequest.IndexOf(' ', pRequest.IndexOf("TRNX_ID=")) + 1).Split(new[] { " TIME=" }, StringSplitOptions.None)[0];

        /// <summary>
        /// Logs on D1 with a rule for the DLNG group of F1.json and asserts success. The caller
        /// owns the returned client and has to dispose it.
        /// </summary>
        private static Client LogOn(string pIP)
        {
            var client = new Client(4750, pIP);
            Assert.Contains("RTN_CD=0", client.Ask("LOGN", "USER_ID=D1 EQP_LIST=F1.json:INSP1:DLNG"));
            return client;
        }

        [Fact]
        public void A_review_PC_gets_the_cells_its_rules_match_one_after_another()
        {
            using var client = LogOn("127.0.0.71");
            string rreq = client.Receive("RREQ");
            Assert.StartsWith("J_FILE_NAME=F1.json IMG_CREATE_TIME=20230315090000000 CELL_ID=CELL0000 UUID=U0000", Body(rreq));
            Assert.EndsWith("IMG_FILE=127.0.0.1:2121/pgh/DFS_CLU01/P/0000.jpg", Body(rreq));
            // A cell that has been sent in an RREQ is marked W.
            Assert.Equal("W", State("U0000"));
            var grid = mProgram.Control<DataGridView>("grdRPC");
            // The grid row for this address shows the rule list as ID, the user and the ON state.
            Assert.Equal("F1.json:INSP1:DLNG D1 ON", mProgram.OnForm(() => string.Join(" ", grid.Rows.Cast<DataGridViewRow>()
                .Where(_r => (string)_r.Cells["ADDRESS"].Value == "127.0.0.71").Select(_r => $"{_r.Cells["ID"].Value} {_r.Cells["USER_ID"].Value} {_r.Cells["STATE"].Value}"))));

            // Echoing the transaction ID and the same fields with ACCEPT=Y moves the cell to R.
            client.SendRaw($"RREQ_R TRNX_ID={rreq.Parsing("TRNX_ID")} ACCEPT=Y {Body(rreq)} TIME=12:00:00.000");
            Assert.True(SpinWait.SpinUntil(() => State("U0000") == "R", 3000));
            // Send returns the REND transaction ID, and the test waits for a REND_R that echoes it
            // with RTN_CD=0.
            client.Receive($"REND_R RTN_CD=0 TRNX_ID={client.Send("REND", Body(rreq) + " PRODUCT_JDG=OK NG_CD=N1 INSP_CAUSE=[a cause]")}");
            Assert.True(SpinWait.SpinUntil(() => State("U0000") == "E", 3000));
            // The history row keeps the judgment, the user, the FTP host and port, and the cause
            // without its brackets.
            Assert.Equal("OK D1 127.0.0.1:2121 a cause", DB.GetValue("select concat_ws(' ', insp_judge, insp_user, ftp_path, insp_ng_cause) from tb_hist_product where uuid = 'U0000'"));

            string next = client.Receive("RREQ");
            Assert.Contains("UUID=U0001", next);
            // An NG judgment with IS_HOLD=1 still ends the cell in state E.
            client.Receive($"REND_R RTN_CD=0 TRNX_ID={client.Send("REND", Body(next) + " PRODUCT_JDG=NG IS_HOLD=1")}");
            Assert.True(SpinWait.SpinUntil(() => State("U0001") == "E", 3000));
            // The OTHER cell matches no rule of this user, so it is never sent, and no further
            // RREQ arrives within one second.
            Assert.Equal("null", State("U0002"));
            Assert.Throws<TimeoutException>(() => client.Receive("RREQ", 1000));
        }

        [Fact]
        public void A_rejected_or_unanswered_RREQ_frees_the_cell()
        {
            using var client = LogOn("127.0.0.72");
            string rreq = client.Receive("RREQ");
            // Rejecting with ACCEPT=N clears the cell's state back to null so it can be dispatched
            // again.
            client.SendRaw($"RREQ_R TRNX_ID={rreq.Parsing("TRNX_ID")} ACCEPT=N JOB_PROC=0 {Body(rreq)} TIME=12:00:00.000");
            Assert.True(SpinWait.SpinUntil(() => State("U0000") == "null", 3000));

            // A short timeout lets an unanswered RREQ be given up quickly.
            Logic.Engine.Instance.SetS9F9TimeoutTime(1);
            try
            {
                client.Ask("LINK", "");
                client.Ask("LINK", "");
                Assert.Contains("UUID=U0000", client.Receive("RREQ"));
                Assert.Equal("W", State("U0000"));
                // This time no RREQ_R is sent, so after the timeout the state falls back from W to
                // null.
                Assert.True(SpinWait.SpinUntil(() => State("U0000") == "null", 5000));
            }
            finally
            {
                // Runs even when an assert fails, because the engine is shared by every test in
                // the collection.
                Logic.Engine.Instance.SetS9F9TimeoutTime(10);
            }
        }

        [Fact]
        public void HOLD_and_SKIP_change_the_cells_until_the_group_waits_for_its_report()
        {
            using var client = new Client(4750, "127.0.0.73");
            // IS_SET=1 puts the cell in state H, and IS_SET=0 releases it.
            Assert.Equal("0", client.Ask("HOLD", $"{Group} UUID=U0000 IS_SET=1").Parsing("RTN_CD"));
            Assert.Equal("H", State("U0000"));
            Assert.Equal("0", client.Ask("HOLD", $"{Group} UUID=U0000 IS_SET=0").Parsing("RTN_CD"));
            // Releasing a cell that was never held marks it E.
            Assert.Equal("0", client.Ask("HOLD", $"{Group} UUID=U0001 IS_SET=0").Parsing("RTN_CD"));
            Assert.Equal("E", State("U0001"));
            // The DLNG group now waits for its SPC+ report, which never completes in this fixture,
            // so both HOLD and SKIP are refused.
            Assert.Contains("RTN_CD=1 ERR_DESC=[SPC+ report waiting", client.Ask("HOLD", $"{Group} UUID=U0001 IS_SET=1"));
            Assert.Contains("RTN_CD=1 ERR_DESC=[SPC+ report waiting", client.Ask("SKIP", $"USER_ID=D1 {Group}"));
            Assert.Equal("E", State("U0001"));

            Assert.Contains("ID does not exist", client.Ask("SKIP", "USER_ID=D9 J_FILE_NAME=F1.json EQP_ID=INSP1 FLAG=OTHER"));
            Assert.Equal("0", client.Ask("SKIP", "USER_ID=D1 J_FILE_NAME=F1.json EQP_ID=INSP1 FLAG=OTHER").Parsing("RTN_CD"));
            // A skip writes a row that is not yet reported, covering one cell and naming the user.
            Assert.Equal("N 1 D1", DB.GetValue("select concat_ws(' ', is_rpt_spc, tot_count, insp_user) from tb_skip_data where flag = 'OTHER'"));
            // Skipped cells reach the history with judgment K.
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select insp_judge from tb_hist_product where flag = 'OTHER'") == "K", 3000));
            // Once its group is skipped, a HOLD on a cell of that group is refused.
            Assert.Contains("RTN_CD=1", client.Ask("HOLD", "J_FILE_NAME=F1.json EQP_ID=INSP1 FLAG=OTHER UUID=U0002 IS_SET=1"));
            // The file name contains a single quote. The H state of U0000 shows the hold went
            // through and was applied by UUID, although the file name differs from the cell's.
            Assert.Equal("0", client.Ask("HOLD", "J_FILE_NAME=O'F.json EQP_ID=INSP1 FLAG=DLNG UUID=U0000 IS_SET=1").Parsing("RTN_CD"));
            Assert.Equal("H", State("U0000"));
            Assert.Equal("0", client.Ask("SKIP", "USER_ID=D1 J_FILE_NAME=O'F.json EQP_ID=INSP1 FLAG=DLNG").Parsing("RTN_CD"));
            // No cell has this file name, so the skip row counts 0. The quote has to be doubled in
            // the SQL literal to read the row back.
            Assert.Equal("0 D1", DB.GetValue("select concat_ws(' ', tot_count, insp_user) from tb_skip_data where j_file_name = 'O''F.json'"));
        }

        [Fact]
        public void RESN_and_RSBV_write_reasons()
        {
            using var client = new Client(4750, "127.0.0.74");
            // ACTION=0 adds a reason and ACTION=1 replaces it; the brackets let a value contain
            // spaces and quotes.
            Assert.Contains("RTN_CD=0", client.Ask("RESN", "ACTION=0 R_TYPE=R1 REASON=[bad 'edge']"));
            Assert.Contains("RTN_CD=0", client.Ask("RESN", "ACTION=1 R_TYPE=R1 REASON=[worse edge]"));
            Assert.Equal("worse edge", DB.GetValue("select reason from tb_reason where r_type = 'R1'"));
            Assert.Contains("RTN_CD=0", client.Ask("RESN", "ACTION=9 R_TYPE=R1"));
            // After ACTION=9, reading the reason gives an empty string.
            Assert.Equal("", DB.GetValue("select reason from tb_reason where r_type = 'R1'"));

            Assert.Contains("RTN_CD=0", client.Ask("RSBV", "VISION_TYPE=SEPA REASON_LIST=R1,R2"));
            Assert.Contains("RTN_CD=0", client.Ask("RSBV", "VISION_TYPE=SEPA REASON_LIST=R3"));
            // Each RSBV replaces the whole list for its vision type, so only R3 remains.
            Assert.Equal("R3", DB.GetValue("select string_agg(r_type, ',') from tb_reason_bridge where vision_type = 'SEPA'"));
        }

        [Fact]
        public void RGST_registers_HWIDs_until_the_licence_quantity_refuses()
        {
            using var client = new Client(4750, "127.0.0.75");
            Assert.Equal("0", client.Ask("RGST", "HWID=H1 PC_NAME=PC1 IS_ADD=1").Parsing("RTN_CD"));
            Assert.Equal("0", client.Ask("RGST", "HWID=H2 PC_NAME=PC2 IS_ADD=1").Parsing("RTN_CD"));
            // The licence quantity configured here admits two HWIDs; the third is refused.
            Assert.Contains("Exceeded authorized license quantity", client.Ask("RGST", "HWID=H3 PC_NAME=PC3 IS_ADD=1"));
            Assert.Equal("0", client.Ask("RGST", "HWID=H2 IS_ADD=0").Parsing("RTN_CD"));
            // IS_ADD=0 removes H2, leaving only H1 in the table the constructor cleared.
            Assert.Equal("H1", DB.GetValue("select string_agg(unique_key, ',') from tb_authority_key"));
        }

        [Fact]
        public void FLST_lists_the_update_folder_and_UPDT_sends_a_file_from_it()
        {
            // Creates the sub folder and keeps its parent as the update folder, so files are
            // listed with a relative path that includes sub.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrimex-update", "sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "hello");
            DB.Execute($"insert into tb_enviroment(code1, code2, value_s) values('UPDATE', 'PATH', '{folder}')");
            Logic.Engine.Instance.ReloadInfo();
            using var client = new Client(4750, "127.0.0.76");
            client.Send("FLST");
            // The listing gives the relative path with a forward slash and the size in bytes: 5
            // for "hello".
            Assert.Matches("<File Length=\"5\" Date=\"[^\"]+\">sub/a.txt</File>", client.Receive("<?xml"));

            // Binding the local address makes this connection appear to the server as its own
            // review PC.
            using var raw = new System.Net.Sockets.TcpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.77"), 0));
            raw.Connect(System.Net.IPAddress.Loopback, 4750);
            var stream = raw.GetStream();
            foreach (string file in new[] { "../../etc/passwd", "sub/a.txt" })
            {
                // Each request ends with character 3, which closes a message. Both requests go out
                // before anything is read.
                byte[] request = System.Text.Encoding.UTF8.GetBytes($"UPDT TRNX_ID=0000000001 FILE={file} TIME=12:00:00.000\u0003");
                stream.Write(request, 0, request.Length);
            }
            var buffer = new byte[64];
            int read = stream.Read(buffer, 0, buffer.Length);
            // The first read holds only the file's bytes, so the request for a path outside the
            // update folder sent back nothing.
            Assert.Equal("hello", System.Text.Encoding.UTF8.GetString(buffer, 0, read));
        }

        [Fact]
        public void LOGF_logs_the_user_off()
        {
            using var client = LogOn("127.0.0.78");
            Assert.Contains("RTN_CD=0", client.Ask("LOGF", ""));
            Assert.Equal("N", DB.GetValue("select state from tb_user where user_id = 'D1'"));
            // Logging off leaves the connection's user entry in place but with an empty ID.
            Assert.Equal("", JPCAgent.Instance.Users["127.0.0.78"].ID);
        }
    }
}
