/*
 * Plays review PCs against port 4750, each client from its own loopback address, and checks the
 * replies, the PostgreSQL rows and the grdRPC grid of the main form. The constructor empties the
 * tables before each test, so every test seeds the rows it needs itself. AskCode sends a request,
 * waits for its _R reply, requires the same TRNX_ID and returns RTN_CD. Grid reads the user and
 * state of one address on the form's thread.
 */
using PELRIMEX.Processor;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace PELRIMEX.Tests
{
    /// <summary>The review-PC messages of system type 1, through a real socket and PostgreSQL.</summary>
    [Collection("Program")]
    public class ReviewPCTests
    {
        private readonly ProgramFixture mProgram;

        public ReviewPCTests(ProgramFixture pProgram)
        {
            mProgram = pProgram;
            DB.Execute("delete from tb_review_pc; delete from tb_user; delete from tb_dispatch_eqp; delete from tb_eqp_list; delete from tb_review_info; delete from tb_cur_product");
        }

        private static DBManagement DB => DBManagement.Instance;

        /// <summary>
        /// Passwords travel as Base64 of their UTF-8 bytes; for example, "pw" becomes "cHc=".
        /// </summary>
        private static string B64(string pText) => Convert.ToBase64String(Encoding.UTF8.GetBytes(pText));

        private static string AskCode(Client pClient, string pName, string pBody)
        {
            string trnxID = pClient.Send(pName, pBody);
            string answer = pClient.Receive($"{pName}_R");
            // Matching the id proves the answer belongs to this request and not to an earlier one.
            Assert.Contains($"TRNX_ID={trnxID}", answer);
            return answer.Parsing("RTN_CD");
        }

        /// <summary>
        /// Gives (null, null) when no row has ADDRESS pIP.
        /// </summary>
        private (string User, string State) Grid(string pIP)
        {
            var grid = mProgram.Control<DataGridView>("grdRPC");
            return mProgram.OnForm(() => grid.Rows.Cast<DataGridViewRow>().Where(_r => (string)_r.Cells["ADDRESS"].Value == pIP)
                .Select(_r => ((string)_r.Cells["USER_ID"].Value, (string)_r.Cells["STATE"].Value)).FirstOrDefault());
        }

        [Fact]
        public void RPIF_registers_edits_and_deletes_review_PCs()
        {
            using var client = new Client(4750, "127.0.0.31");
            Assert.Equal("0", AskCode(client, "RPIF", "TYPE=0 REVIEW_PC_IP=127.0.0.31 REVIEW_PC_ID=RPC31 MEMO=[a pc] ACT_USER=admin"));
            // Registering again with the same IP or the same ID must fail with 9.
            Assert.Equal("9", AskCode(client, "RPIF", "TYPE=0 REVIEW_PC_IP=127.0.0.31 REVIEW_PC_ID=RPC99 ACT_USER=admin"));
            Assert.Equal("9", AskCode(client, "RPIF", "TYPE=0 REVIEW_PC_IP=127.0.0.99 REVIEW_PC_ID=RPC31 ACT_USER=admin"));
            // TYPE=1 renames the PC to RPC32 and also sends CHID to the connected client.
            Assert.Equal("0", AskCode(client, "RPIF", "TYPE=1 REVIEW_PC_IP=127.0.0.31 REVIEW_PC_ID=RPC32 ACT_USER=admin"));
            Assert.Contains("ID=RPC32", client.Receive("CHID"));
            Assert.Equal("RPC32", DB.GetValue("select id from tb_review_pc where review_pc_ip = '127.0.0.31'"));
            Assert.Equal("0", AskCode(client, "RPIF", "TYPE=2 REVIEW_PC_IP=127.0.0.31 ACT_USER=admin"));
            // GetValue gives an empty string when the query finds no row, which is how removals
            // are checked throughout.
            Assert.Equal("", DB.GetValue("select id from tb_review_pc where review_pc_ip = '127.0.0.31'"));
            Assert.Equal("RPC32", DB.GetValue("select id from tb_review_pc_del_hist where review_pc_ip = '127.0.0.31'"));
        }

        [Fact]
        public void USER_adds_edits_and_deletes_users_and_CADM_checks_them()
        {
            using var client = new Client(4750, "127.0.0.32");
            // The bracketed USER_NAME keeps its space and its apostrophe and must be stored
            // exactly as written.
            Assert.Equal("0", AskCode(client, "USER", $"TYPE=1 USER_ID=A1 USER_PW={B64("p'w")} USER_NAME=[Kim O'A] DEPART=QA GROUP=1 MEMO=[m] ACT_USER=admin"));
            Assert.Equal("0", AskCode(client, "USER", $"TYPE=1 USER_ID=A2 USER_PW={B64("pw2")} USER_NAME=Lee DEPART=QA GROUP=1 MEMO=[m] ACT_USER=admin"));
            Assert.Equal("0", AskCode(client, "USER", "TYPE=2 USER_ID=A2 USER_NAME=Lee DEPART=QA GROUP=2 MEMO=[n] ACT_USER=admin"));
            // For A2, TYPE=7 must answer 1.
            Assert.Equal("1", AskCode(client, "USER", "TYPE=7 USER_ID=A2"));
            Assert.Equal("Kim O'A", DB.GetValue("select name from tb_user where user_id = 'A1'"));

            Assert.Equal("0", AskCode(client, "CADM", $"USER_ID=A1 USER_PW={B64("p'w")}"));
            Assert.Contains("Password is incorrect", client.Ask("CADM", $"USER_ID=A1 USER_PW={B64("no")}"));
            // The TYPE=2 edit above moved A2 to GROUP=2, and CADM must refuse that group. An
            // unknown user gets code 1.
            Assert.Contains("has no authority", client.Ask("CADM", $"USER_ID=A2 USER_PW={B64("pw2")}"));
            Assert.Equal("1", AskCode(client, "CADM", $"USER_ID=A9 USER_PW={B64("pw")}"));

            Assert.Equal("0", AskCode(client, "USER", "TYPE=3 USER_ID=A2 ACT_USER=admin"));
            Assert.Equal("", DB.GetValue("select 1 from tb_user where user_id = 'A2'"));
        }

        [Fact]
        public void LINK_LOGN_LOGR_and_LOGF_follow_the_log_on()
        {
            DB.Execute("insert into tb_review_pc(review_pc_ip, id) values('127.0.0.33', 'RPC33')");
            DB.Execute("insert into tb_user(user_id, password, \"group\") values('L1', 'pw', 1), ('L''2', 'pw', 1)");
            DB.Execute("insert into tb_eqp_list(eqp_id, ftp_path, state) values('EQL', '127.0.0.1:2139', 'Y')");
            DB.Execute("insert into tb_dispatch_eqp(eqp_id, review_pc_ip) values('EQL', '127.0.0.33')");
            using var first = new Client(4750, "127.0.0.33");
            using var second = new Client(4750, "127.0.0.34");

            string link = first.Ask("LINK", "");
            // Before any log-on, USER_LIST is empty and EQL's state from tb_eqp_list appears in
            // STATUS.
            Assert.Contains("REVIEWPC_NAME=RPC33 USER_LIST= STATUS=EQL:Y,EQL_NAS:", link);

            string logn = first.Ask("LOGN", "USER_ID=L1");
            Assert.Contains("RTN_CD=0 ERR_DESC=[] STATUS=EQL:Y,EQL_NAS:", logn);
            Assert.Equal(("L1", "ON"), Grid("127.0.0.33"));
            Assert.Equal("Y", DB.GetValue("select state from tb_user where user_id = 'L1'"));
            // L1 is already logged on at .33, so the same user from .34 gets 9. An unknown user
            // gets 1, and L'2, with its apostrophe, logs on with 0.
            Assert.Equal("9", second.Ask("LOGN", "USER_ID=L1").Parsing("RTN_CD"));
            Assert.Equal("1", second.Ask("LOGN", "USER_ID=L9").Parsing("RTN_CD"));
            Assert.Equal("0", second.Ask("LOGN", "USER_ID=L'2").Parsing("RTN_CD"));
            using (var again = new Client(4750, "127.0.0.33"))
                Assert.Contains("USER_LIST=L1", again.Ask("LINK", ""));

            Assert.Equal("0", first.Ask("LOGR", "USER_ID=L1").Parsing("RTN_CD"));
            // After LOGR the state reaches R within three seconds, and LOGF then sets it to N and
            // the grid to OFF.
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select state from tb_user where user_id = 'L1'") == "R", 3000));
            Assert.Equal("0", first.Ask("LOGF", "USER_ID=L1").Parsing("RTN_CD"));
            Assert.Equal("N", DB.GetValue("select state from tb_user where user_id = 'L1'"));
            Assert.Equal("OFF", Grid("127.0.0.33").State);
        }

        [Fact]
        public void EPIF_and_DSIF_keep_equipment_and_dispatch_and_send_ESTA()
        {
            using var client = new Client(4750, "127.0.0.35");
            Assert.Equal("0", AskCode(client, "EPIF", "TYPE=0 EQP_ID=EQE FTP_PATH=ftp://127.0.0.1:2139/ MEMO=[e] ACT_USER=admin"));
            // A second TYPE=0 for EQE is refused with 9, and TYPE=1 then changes its FTP path.
            Assert.Equal("9", AskCode(client, "EPIF", "TYPE=0 EQP_ID=EQE FTP_PATH=ftp://127.0.0.1:2139/ ACT_USER=admin"));
            Assert.Equal("0", AskCode(client, "EPIF", "TYPE=1 EQP_ID=EQE FTP_PATH=ftp://127.0.0.1:2138/ MEMO=[f] ACT_USER=admin"));
            Assert.Equal("ftp://127.0.0.1:2138/", DB.GetValue("select ftp_path from tb_eqp_list where eqp_id = 'EQE'"));

            // Linking EQE to this PC pushes ESTA with EQE:N. RM_RPC with a quoted IP removes the
            // link, and both states in the ESTA become "-".
            Assert.Equal("0", AskCode(client, "DSIF", "EQP_ID=EQE AD_RPC=127.0.0.35 ACT_USER=admin"));
            Assert.Contains("STATUS=EQE:N,EQE_NAS:", client.Receive("ESTA"));
            Assert.Equal("127.0.0.35", DB.GetValue("select review_pc_ip from tb_dispatch_eqp where eqp_id = 'EQE'"));
            Assert.Equal("0", AskCode(client, "DSIF", "EQP_ID=EQE RM_RPC='127.0.0.35' ACT_USER=admin"));
            Assert.Contains("STATUS=EQE:-,EQE_NAS:-", client.Receive("ESTA"));
            Assert.Equal("", DB.GetValue("select 1 from tb_dispatch_eqp where eqp_id = 'EQE'"));

            Assert.Equal("0", AskCode(client, "DSIF", "EQP_ID=EQE AD_RPC=127.0.0.35 ACT_USER=admin"));
            client.Receive("ESTA");
            // After relinking, deleting the equipment must remove its dispatch rows too and record
            // the deleting user.
            Assert.Equal("0", AskCode(client, "EPIF", "TYPE=2 EQP_ID=EQE ACT_USER=admin"));
            // Cutting at TIME= lets EndsWith check that EQE:- is the last status, with no EQE_NAS
            // entry after it.
            Assert.EndsWith("STATUS=EQE:-", client.Receive("ESTA").Split(new[] { " TIME=" }, StringSplitOptions.None)[0]);
            Assert.Equal("", DB.GetValue("select 1 from tb_eqp_list where eqp_id = 'EQE'"));
            Assert.Equal("", DB.GetValue("select 1 from tb_dispatch_eqp where eqp_id = 'EQE'"));
            Assert.Equal("admin", DB.GetValue("select del_user from tb_eqp_del_hist where eqp_id = 'EQE'"));
        }

        [Fact]
        public void RVIF_stores_limit_times_shortcut_keys_and_a_sound()
        {
            using var client = new Client(4750, "127.0.0.36");
            // Per the asserts, shortcut key 5 lands in INSP_END, limit 20 in CONFIRM, and
            // SOUND_DATA 00FF10 is stored as the bytes 00 FF 10.
            Assert.Equal("0", AskCode(client, "RVIF", "LIMIT_TIME=10,20 SHORTCUT_KEY=1,2,3,4,5 SOUND_NAME=start.wav SOUND_DATA=00FF10"));
            Assert.Equal("5", DB.GetValue("select value_i from tb_review_info where review_pc_ip = '127.0.0.36' and type2 = 'INSP_END'"));
            Assert.Equal("20", DB.GetValue("select value_i from tb_review_info where review_pc_ip = '127.0.0.36' and type2 = 'CONFIRM'"));
            Assert.Equal(new byte[] { 0x00, 0xFF, 0x10 }, DB.GetData("select value_o from tb_review_info where type1 = 'SOUND'").Rows[0][0]);
            Assert.Equal("0", AskCode(client, "RVIF", "LIMIT_TIME=30,40 SHORTCUT_KEY=5,4,3,2,1"));
            // 2 limit times plus 5 keys make 7 non-sound rows, so a second RVIF replaces the
            // earlier rows instead of adding to them, and JUDGEMENT becomes 30.
            Assert.Equal("7", DB.GetValue("select count(*) from tb_review_info where review_pc_ip = '127.0.0.36' and type1 != 'SOUND'"));
            Assert.Equal("30", DB.GetValue("select value_i from tb_review_info where review_pc_ip = '127.0.0.36' and type2 = 'JUDGEMENT'"));
        }

        [Fact]
        public void ESTA_R_RDEL_R_and_RETO_R_acknowledge_a_request()
        {
            using var client = new Client(4750, "127.0.0.37");
            // Waits up to three seconds for JPCAgent to list the connection before using it.
            Assert.True(SpinWait.SpinUntil(() => JPCAgent.Instance.Users.ContainsKey("127.0.0.37"), 3000));
            foreach (string ack in new[] { "ESTA_R", "RDEL_R", "RETO_R" })
            {
                DB.Execute("insert into tb_cur_product(lot_id, tray_id, product_id, eqp_id, review_pc_ip, state) values('LA', 'TA', 'PA', 'EQA', '127.0.0.37', 'W')");
                // For each acknowledgement, the program sends the RREQ itself and the client
                // answers with the acknowledgement. One second later the product row must still
                // exist, so none of these replies removes it, and the row is deleted before the
                // next round.
                JPCAgent.Instance.Users["127.0.0.37"].Request("RREQ", "LOC_ID=L EQP_ID=EQA LOT_ID=LA TRAY_ID=TA PRODUCT_ID=PA", 500);
                client.SendRaw($"{ack} TRNX_ID={client.Receive("RREQ").Parsing("TRNX_ID")} TIME=12:00:00.000");
                Thread.Sleep(1000);
                Assert.Equal("1", DB.GetValue("select count(*) from tb_cur_product where product_id = 'PA'"));
                DB.Execute("delete from tb_cur_product where product_id = 'PA'");
            }
        }
    }
}
