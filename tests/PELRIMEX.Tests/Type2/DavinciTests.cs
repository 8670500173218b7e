/*
 * Checks that the engine imports vision result files from a share folder. The constructor rebuilds
 * the folder with an outdated backup day folder inside it and clears the tables the import writes.
 * Write puts a JSON file and its success marker into the folder. The test then points the engine
 * at the folder, waits until the files are processed, and checks the product, history and
 * equipment rows, the backup moves and the removal of the old backup folder. Finally it checks
 * that a review PC logging on is offered a cell from an imported file.
 */
using Newtonsoft.Json;
using PELRIMEX.Processor;
using System.IO;
using Xunit;

namespace PELRIMEX.Tests.Type2
{
    /// <summary>Vision result files in the share folder, written the way Program.CreateJson writes them.</summary>
    [Collection("Dispatcher")]
    public class DavinciTests
    {
        /// <summary>
        /// Temporary share folder, deleted and created again for every test.
        /// </summary>
        private readonly string mShare = Path.Combine(Path.GetTempPath(), "pelrimex-share");

        public DavinciTests(DispatcherFixture pProgram)
        {
            if (Directory.Exists(mShare))
                Directory.Delete(mShare, true);
            // This backup day folder is far older than the 30-day retention the test sets, so its
            // removal shows that cleanup ran.
            Directory.CreateDirectory(Path.Combine(mShare, "Backup", "20000101"));
            DB.Execute("delete from tb_cur_product; delete from tb_insp_eqp_list; delete from tb_davinci_hist; delete from tb_dispatch_rule; delete from tb_user");
            DB.Execute("insert into tb_user(user_id, password, \"group\") values('V1', 'pw', 1)");
        }

        private static DBManagement DB => DBManagement.Instance;

        /// <summary>
        /// Writes a result file with pCount records and the name pattern the import expects, plus
        /// an empty success marker. pText replaces the JSON so a broken file can be written that
        /// still has a marker. For pCount 3, record i gets image time suffix 001, 002 or 003, SEQ
        /// 3, 2 or 1, RANK 2, 1 or 0, and CELL_ID CELLINSP-31 to CELLINSP-33. Returns the JSON file
        /// name.
        /// </summary>
        private string Write(string pInspEqp, int pCount, string pText = null)
        {
            string name = $"20230315_A1AFOL027_{pInspEqp}_{pCount}_{pCount}_20230315090000";
            var records = Enumerable.Range(1, pCount).Select(_i => new Dictionary<string, object>
            {
                ["VISION_TYPE"] = "SEPA", ["IMG_CREATE_TIME"] = $"20230315090000{_i:000}", ["EQP_ID"] = "A1AFOL027", ["INSP_EQP_ID"] = pInspEqp,
                ["ORDER"] = 2, ["SEQ"] = pCount - _i + 1, ["LOT_ID"] = $"LOTC{_i:000000}", ["CELL_ID"] = $"CELL{pInspEqp}{_i}", ["DEFECT_CAMERA_LOCATION"] = "TOP",
                ["DEFECT_CAMARA_NUMBER"] = "1", ["DEFECT_SCREEN_NUMBER"] = "1", ["IMAGE_JUDGE"] = "NG", ["CELL_FINAL_JUDGE"] = "NG", ["UUID"] = $"{pInspEqp}-{_i:x8}",
                ["PATHNNAME"] = "/pgh/DFS_CLU01/Product_Images/PRODUCT000000/TOP_IMG1.jpg", ["FOLDERPATH"] = "/pgh/DFS_CLU01/Product_Images/PRODUCT000000",
                ["FILENAME"] = "TOP_IMG1.jpg", ["SCORE"] = "-5.6792614028", ["RANK"] = $"{pCount - _i}", ["COL1"] = " ", ["INSP_EQP_NM"] = "FOLDING 11-3호기-SEPA AAAA",
                ["COL2"] = " ", ["FLAG"] = "DLNG", ["BBOX"] = "['1,2,3,4', '5,6,7,8']",
            });
            File.WriteAllText(Path.Combine(mShare, name + ".json"), pText ?? JsonConvert.SerializeObject(records, Formatting.Indented));
            // Only files with a success_ marker are picked up; the INSP-W file written without one
            // stays in the folder.
            File.Create(Path.Combine(mShare, $"success_{name}.txt")).Dispose();
            return name + ".json";
        }

        [Fact]
        public void Complete_files_are_imported_recorded_and_backed_up_and_a_broken_one_set_aside()
        {
            string three = Write("INSP-3", 3), five = Write("INSP-5", 5), broken = Write("INSP-X", 2, "[{ broken");
            File.WriteAllText(Path.Combine(mShare, "20230315_A1AFOL027_INSP-W_1_1_1.json"), "[]");
            Logic.Engine.Instance.SetDavinciShareFolder(mShare);
            Logic.Engine.Instance.SetDavinciCycle("MS", 200);
            Logic.Engine.Instance.SetBackupDay("DAVINCI", 30);

            // Waits for one history row each for three, five and the broken file, for only the
            // unmarked file to remain, and for the old backup folder to be gone. GetFiles does not
            // list subfolders, so the Backup folder is not counted.
            Assert.True(SpinWait.SpinUntil(() => DB.GetValue("select count(*) from tb_davinci_hist") == "3" && Directory.GetFiles(mShare).Length == 1
                && !Directory.Exists(Path.Combine(mShare, "Backup", "20000101")), 10000));
            Assert.Equal("3", DB.GetValue($"select count(*) from tb_cur_product where j_file_name = '{three}'"));
            Assert.Equal("5", DB.GetValue($"select count(*) from tb_cur_product where j_file_name = '{five}' and \"order\" = 2 and score < 0 and insert_time is not null"));
            Assert.Equal("5 5 OK", DB.GetValue($"select concat_ws(' ', rcv_img_cnt, img_cnt, result) from tb_davinci_hist where j_file_name = '{five}'"));
            // The broken file still gets a history row, with result NG followed by the exception
            // text.
            Assert.StartsWith("NG Unexpected", DB.GetValue($"select concat_ws(' ', result, exception) from tb_davinci_hist where j_file_name = '{broken}'"));
            // One row per inspection equipment with its name; the broken file adds none.
            Assert.Equal("INSP-3 FOLDING 11-3호기-SEPA AAAA,INSP-5 FOLDING 11-3호기-SEPA AAAA", DB.GetValue("select string_agg(insp_eqp_id || ' ' || insp_eqp_nm, ',' order by insp_eqp_id) from tb_insp_eqp_list"));

            // Processed files, the JSON and its marker alike, are moved into a backup folder named
            // after today's date in yyyyMMdd format.
            string backup = Path.Combine(mShare, "Backup", DateTime.Now.ToString("yyyyMMdd"));
            Assert.True(File.Exists(Path.Combine(backup, three)) && File.Exists(Path.Combine(backup, broken)) && File.Exists(Path.Combine(backup, "success_" + Path.ChangeExtension(five, ".txt"))));
            Assert.Equal(new[] { "20230315_A1AFOL027_INSP-W_1_1_1.json" }, Directory.GetFiles(mShare).Select(Path.GetFileName));

            using var client = new Client(4750, "127.0.0.79");
            client.Send("LOGN", $"USER_ID=V1 EQP_LIST={five}:INSP-5:DLNG");
            // The first RREQ for the INSP-5 group carries the record with the earliest image
            // creation time.
            Assert.Contains($"J_FILE_NAME={five} IMG_CREATE_TIME=20230315090000001 CELL_ID=CELLINSP-51", client.Receive("RREQ"));
        }
    }
}
