using PELRIMEX.Processor;
using System.Windows.Forms;
using Xunit;

namespace PELRIMEX.Tests
{
    /// <summary>Equipment messages and product dispatch of system type 1.</summary>
    [Collection("Program")]
    public class EquipmentTests
    {
        /// <summary>
        /// Product body with {0} for PRODUCT_ID. IMG[1] is bracketed and holds a space while IMG[2]
        /// is bare, so the RREQ check shows that both forms pass through unchanged.
        /// </summary>
        private const string Product = "MODEL=M1 LOT_ID=LOT1 TRAY_ID=T1 PRODUCT_ID={0} CAT_LIST=1 CAT[1]=SCRATCH IMG_LIST=2 IMG[1]=[CAT_NAME:TOP,FILE:a b.jpg] IMG[2]=CAT_NAME:SIDE1,FILE:c.jpg";
        private readonly ProgramFixture mProgram;

        public EquipmentTests(ProgramFixture pProgram)
        {
            mProgram = pProgram;
            // xUnit builds a new instance for every test, so this reset runs before each one and
            // no rows carry over between tests.
            DB.Execute("delete from tb_review_pc; delete from tb_user; delete from tb_dispatch_eqp; delete from tb_eqp_list; delete from tb_cur_product; delete from tb_hist_product");
            DB.Execute("insert into tb_review_pc(review_pc_ip, id) values('127.0.0.51', 'RPC51'), ('127.0.0.52', 'RPC52')");
            DB.Execute("update tb_review_pc set last_insp_time = localtimestamp where review_pc_ip = '127.0.0.52'");
            DB.Execute("insert into tb_user(user_id, password, \"group\") values('Q1', 'pw', 1), ('Q2', 'pw', 1)");
            DB.Execute("insert into tb_eqp_list(eqp_id, ftp_path) values('EQ5', 'ftp://127.0.0.1:2139/')");
            DB.Execute("insert into tb_dispatch_eqp(eqp_id, review_pc_ip) values('EQ5', '127.0.0.51'), ('EQ5', '127.0.0.52')");
        }

        private static DBManagement DB => DBManagement.Instance;

        /// <summary>
        /// Connects from pIP and logs pUser on. Send returns the transaction id, so the helper
        /// waits for the LOGN_R carrying that id and requires RTN_CD=0.
        /// </summary>
        private static Client ReviewPC(string pIP, string pUser)
        {
            var client = new Client(4750, pIP);
            Assert.Contains("RTN_CD=0", client.Receive($"LOGN_R TRNX_ID={client.Send("LOGN", $"USER_ID={pUser}")}"));
            return client;
        }

        /// <summary>
        /// Runs the EQ5 handshake on location L5. S1F1 is answered by S1F2, the program's own S1F3
        /// is answered by an S1F4 that echoes its TRNX_ID, and S1F5 carries the ROS mode and is
        /// answered by S1F6. With pRosMode false it registers ROS_MODE=OFF.
        /// </summary>
        private static Client Equipment(bool pRosMode = true)
        {
            var client = new Client(4700);
            client.Send("MSG=S1F1 LOC_ID=L5", "EQP_ID=EQ5");
            client.Receive("MSG=S1F2");
            client.SendRaw($"MSG=S1F4 LOC_ID=L5 TRNX_ID={client.Receive("MSG=S1F3").Parsing("TRNX_ID")} EQP_ID=EQ5 TIME=12:00:00.000");
            client.Send("MSG=S1F5 LOC_ID=L5", $"EQP_ID=EQ5 ROS_MODE={(pRosMode ? "ON" : "OFF")}");
            client.Receive("MSG=S1F6");
            return client;
        }

        /// <summary>
        /// Keeps the request from LOC_ID up to, but not including, TIME. For example, "RREQ
        /// TRNX_ID=7 LOC_ID=L5 EQP_ID=EQ5 TIME=12:00:00.000" gives "LOC_ID=L5 EQP_ID=EQ5". The +1
        /// skips the space; without any LOC_ID, IndexOf gives -1 and the whole text is kept.
        /// </summary>
        private static string Echo(string pRequest) => pRequest.Substring(pRequest.IndexOf(" LOC_ID=") + 1).Split(new[] { " TIME=" }, StringSplitOptions.None)[0];

        /// <summary>
        /// Reads the STATE cell of the row whose DEVICE is pDevice, on the form's thread because
        /// the grid belongs to it. A null result means there is no such row.
        /// </summary>
        private string GridState(string pDevice)
        {
            var grid = mProgram.Control<DataGridView>("grdEQP");
            return mProgram.OnForm(() => grid.Rows.Cast<DataGridViewRow>().Where(_r => (string)_r.Cells["DEVICE"].Value == pDevice).Select(_r => (string)_r.Cells["STATE"].Value).FirstOrDefault());
        }

        [Fact]
        public void S1F1_S1F4_and_S1F5_register_the_equipment_its_ROS_mode_and_its_disconnect()
        {
            using var reviewPC = ReviewPC("127.0.0.51", "Q1");
            using (var equipment = Equipment())
            {
                // Registration must set CustomerValues to 1, send ESTA with EQ5:Y, and store state
                // Y and location L5 before the grid shows ON.
                Assert.Equal(1, RequestorAgent.Instance.Users["EQ5"].CustomerValues);
                Assert.Contains("STATUS=EQ5:Y", reviewPC.Receive("ESTA"));
                Assert.Equal("Y", DB.GetValue("select state from tb_eqp_list where eqp_id = 'EQ5'"));
                Assert.Equal("L5", DB.GetValue("select loc_id from tb_eqp_list where eqp_id = 'EQ5'"));
                Assert.True(SpinWait.SpinUntil(() => GridState("EQ5") == "ON", 3000));

                // A later S1F5 with ROS_MODE=OFF must turn both the ESTA status and the grid state
                // to N and OFF.
                equipment.Send("MSG=S1F5 LOC_ID=L5", "EQP_ID=EQ5 ROS_MODE=OFF");
                Assert.Contains("STATUS=EQ5:N", reviewPC.Receive("ESTA"));
                Assert.True(SpinWait.SpinUntil(() => GridState("EQ5") == "OFF", 3000));
            }
            // Leaving the using block closes the equipment socket. That must send one more ESTA
            // with N and, within three seconds, remove both the grid row and the RequestorAgent
            // entry.
            Assert.Contains("STATUS=EQ5:N", reviewPC.Receive("ESTA"));
            Assert.True(SpinWait.SpinUntil(() => GridState("EQ5") == null && !RequestorAgent.Instance.Users.ContainsKey("EQ5"), 3000));
        }

        [Fact]
        public void A_product_goes_to_the_logged_in_review_PC_and_its_judge_back_to_the_equipment()
        {
            using var reviewPC = ReviewPC("127.0.0.51", "Q1");
            using var equipment = Equipment();
            // The apostrophe in P'1 checks that product text reaches SQL intact; the queries below
            // double it as 'P''1'.
            equipment.Send("MSG=S6F21 LOC_ID=L5", "EQP_ID=EQ5 " + string.Format(Product, "P'1"));
            Assert.Equal("0", equipment.Receive("MSG=S6F22").Parsing("ACK_CD"));
            string rreq = reviewPC.Receive("RREQ");
            // The RREQ must repeat both image fields exactly as sent and append the FTP path
            // stored for EQ5.
            Assert.EndsWith("IMG[1]=[CAT_NAME:TOP,FILE:a b.jpg] IMG[2]=CAT_NAME:SIDE1,FILE:c.jpg FTP_ADDR=ftp://127.0.0.1:2139/", Echo(rreq));
            Assert.Equal("W", DB.GetValue("select state from tb_cur_product where product_id = 'P''1' and review_pc_ip = '127.0.0.51'"));

            // Accepting by quoting the echoed fields moves the product from W to R.
            reviewPC.SendRaw($"RREQ_R TRNX_ID={rreq.Parsing("TRNX_ID")} ACCEPT=Y {Echo(rreq)} TIME=12:00:00.000");
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select state from tb_cur_product where product_id = 'P''1'") == "R", 3000));
            // a database error is answered as a failure
            DB.Execute("alter table tb_review_pc add constraint no_start check (last_insp_time is null) not valid");
            try { Assert.Equal("3", reviewPC.Receive($"RBGN_R TRNX_ID={reviewPC.Send("RBGN", Echo(rreq))}").Parsing("RTN_CD")); }
            finally { DB.Execute("alter table tb_review_pc drop constraint no_start"); }
            // Repeated without the constraint, RBGN succeeds and the product moves to S.
            reviewPC.Receive($"RBGN_R TRNX_ID={reviewPC.Send("RBGN", Echo(rreq))}");
            Assert.Equal("S", DB.GetValue("select state from tb_cur_product where product_id = 'P''1'"));
            // Inserting PRODUCT_JDG=OK before FTP_ADDR turns the echo into a REND. The program
            // must then send S6F25, move the product to tb_hist_product with judge OK and user Q1,
            // and leave tb_cur_product empty.
            reviewPC.Receive($"REND_R RTN_CD=0 TRNX_ID={reviewPC.Send("REND", Echo(rreq).Replace(" FTP_ADDR=", " PRODUCT_JDG=OK FTP_ADDR="))}");

            string s6f25 = equipment.Receive("MSG=S6F25");
            Assert.Contains("PRODUCT_ID=P'1", s6f25);
            Assert.Contains("PRODUCT_JDG=OK REVIEWPC_NAME=RPC51 REVIEWPC_IP=127.0.0.51 REVIEWER_ID=Q1", s6f25);
            Assert.Equal("OK Q1", DB.GetValue("select judge || ' ' || user_id from tb_hist_product where product_id = 'P''1'"));
            Assert.Equal("0", DB.GetValue("select count(*) from tb_cur_product"));

            // The equipment's S6F26 with ACK_CD=2 must be passed to the review PC as RENG with
            // RTN_CD=2.
            equipment.SendRaw($"MSG=S6F26 LOC_ID=L5 TRNX_ID={s6f25.Parsing("TRNX_ID")} EQP_ID=EQ5 PRODUCT_ID=P'1 REVIEWPC_IP=127.0.0.51 ACK_CD=2 TIME=12:00:00.000");
            Assert.Contains("RENG EQP_ID=EQ5 PRODUCT_ID=P'1 RTN_CD=2", reviewPC.Receive("RENG"));
        }

        [Fact]
        public void REND_with_an_END_CD_gives_S6F75_and_a_refused_S6F76_reaches_the_review_PC()
        {
            using var reviewPC = ReviewPC("127.0.0.51", "Q1");
            using var equipment = Equipment();
            equipment.Send("MSG=S6F21 LOC_ID=L5", "EQP_ID=EQ5 " + string.Format(Product, "P2"));
            string rreq = reviewPC.Receive("RREQ");
            // END_CD=2 in the REND makes the program send S6F75 instead of S6F25 and record 2 as
            // end_code.
            reviewPC.Receive($"REND_R RTN_CD=0 TRNX_ID={reviewPC.Send("REND", Echo(rreq).Replace(" FTP_ADDR=", " PRODUCT_JDG=NG END_CD=2 FTP_ADDR="))}");
            string s6f75 = equipment.Receive("MSG=S6F75");
            Assert.Contains("END_CD=2", s6f75);
            Assert.Equal("2", DB.GetValue("select end_code from tb_hist_product where product_id = 'P2'"));

            // A refusing S6F76 with ACK_CD=1 must reach the review PC as RENG with RTN_CD=1.
            equipment.SendRaw($"MSG=S6F76 LOC_ID=L5 TRNX_ID={s6f75.Parsing("TRNX_ID")} EQP_ID=EQ5 PRODUCT_ID=P2 REVIEWPC_IP=127.0.0.51 ACK_CD=1 TIME=12:00:00.000");
            Assert.Contains("PRODUCT_ID=P2 RTN_CD=1", reviewPC.Receive("RENG"));
        }

        [Fact]
        public void Without_a_logged_in_review_PC_the_equipment_gets_S6F75_END_CD_1()
        {
            // No review PC is logged on here, so the product is refused with ACK_CD 1, followed by
            // S6F75 with END_CD 1, which is also recorded in the history.
            using var equipment = Equipment();
            equipment.Send("MSG=S6F21 LOC_ID=L5", "EQP_ID=EQ5 " + string.Format(Product, "P3"));
            Assert.Equal("1", equipment.Receive("MSG=S6F22").Parsing("ACK_CD"));
            Assert.Equal("1", equipment.Receive("MSG=S6F75").Parsing("END_CD"));
            Assert.Equal("1", DB.GetValue("select end_code from tb_hist_product where product_id = 'P3'"));

            // A second connection registers EQ5 with ROS mode off, and its product is refused with
            // ACK_CD 1 as well.
            using var off = Equipment(false);
            off.Send("MSG=S6F21 LOC_ID=L5", "EQP_ID=EQ5 " + string.Format(Product, "P4"));
            Assert.Equal("1", off.Receive("MSG=S6F22").Parsing("ACK_CD"));
        }

        [Fact]
        public void An_unanswered_RREQ_ends_in_S6F75_END_CD_30()
        {
            using var reviewPC = ReviewPC("127.0.0.51", "Q1");
            using var equipment = Equipment();
            // Shortens the timeout so that the RREQ the review PC receives but never answers
            // expires within the test. The finally sets it to 10 again because the program
            // instance is shared by every test in the collection.
            Logic.Engine.Instance.SetS9F9TimeoutTime(1);
            try
            {
                equipment.Send("MSG=S6F21 LOC_ID=L5", "EQP_ID=EQ5 " + string.Format(Product, "P5"));
                reviewPC.Receive("RREQ");
                Assert.Equal("30", equipment.Receive("MSG=S6F75").Parsing("END_CD"));
                Assert.Equal("30", DB.GetValue("select end_code from tb_hist_product where product_id = 'P5'"));
                Assert.Equal("0", DB.GetValue("select count(*) from tb_cur_product"));
            }
            finally
            {
                Logic.Engine.Instance.SetS9F9TimeoutTime(10);
            }
        }

        [Fact]
        public void A_rejected_RREQ_goes_to_another_review_PC()
        {
            // Both PCs are logged on. After the first answers ACCEPT=N, the same echoed fields
            // must reach the second PC and the product row must point at 127.0.0.52.
            using var first = ReviewPC("127.0.0.51", "Q1");
            using var second = ReviewPC("127.0.0.52", "Q2");
            using var equipment = Equipment();
            equipment.Send("MSG=S6F21 LOC_ID=L5", "EQP_ID=EQ5 " + string.Format(Product, "P6"));
            string rreq = first.Receive("RREQ");
            first.SendRaw($"RREQ_R TRNX_ID={rreq.Parsing("TRNX_ID")} ACCEPT=N {Echo(rreq)} TIME=12:00:00.000");
            Assert.Equal(Echo(rreq), Echo(second.Receive("RREQ")));
            Assert.Equal("127.0.0.52", DB.GetValue("select review_pc_ip from tb_cur_product where product_id = 'P6'"));
        }

        [Fact]
        public void Products_older_than_two_minutes_are_removed_and_the_equipment_told()
        {
            using var equipment = Equipment();
            // Inserts a product requested three minutes ago straight into tb_cur_product, without
            // any request. The program must clear it on its own, sending END_CD 30 to the
            // equipment while the history records end_code 10.
            DB.Execute("insert into tb_cur_product(lot_id, tray_id, product_id, model, eqp_id, req_time, review_pc_ip, state) values('LOT7', 'T7', 'P7', 'M1', 'EQ5', localtimestamp - interval '3 minute', '127.0.0.51', 'W')");
            Assert.Equal("30", equipment.Receive("MSG=S6F75").Parsing("END_CD"));
            Assert.Equal("10", DB.GetValue("select end_code from tb_hist_product where product_id = 'P7'"));
            Assert.Equal("0", DB.GetValue("select count(*) from tb_cur_product"));
        }

        [Fact]
        public void S9F9_and_S9F13_keep_a_connection_alive()
        {
            using var equipment = Equipment();
            var connection = RequestorAgent.Instance.Users["EQ5"];
            // Shortens the connection's alive time. Five messages 400 ms apart span about two
            // seconds, which is longer than that time, so State can stay true only if each message
            // renews the connection. Once they stop, State must turn false within three seconds.
            connection.SetAliveSecond(1);
            foreach (string message in new[] { "S9F9", "S9F13", "S9F9", "S9F13", "S9F9" })
            {
                equipment.Send($"MSG={message} LOC_ID=L5", "EQP_ID=EQ5");
                Thread.Sleep(400);
            }
            Assert.True(connection.State);
            Assert.True(SpinWait.SpinUntil(() => !connection.State, 3000));
        }
    }
}
