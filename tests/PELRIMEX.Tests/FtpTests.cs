using PELRIMEX.Logic;
using PELRIMEX.Processor;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PELRIMEX.Tests
{
    [Collection("Program")]
    public class FtpTests
    {
        private readonly ProgramFixture mProgram;

        public FtpTests(ProgramFixture pProgram) => mProgram = pProgram;

        private string Row(string pDevice)
        {
            var grid = mProgram.Control<DataGridView>("grdEQP");
            return mProgram.OnForm(() => grid.Rows.Cast<DataGridViewRow>().Where(_r => (string)_r.Cells["DEVICE"].Value == pDevice)
                .Select(_r => (string)_r.Cells["STATE"].Value).FirstOrDefault());
        }

        [Fact]
        public void The_NAS_state_follows_the_FTP_server_and_the_equipment_list()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelrimex-nas")).FullName;
            DBManagement.Instance.Execute("delete from tb_eqp_list where eqp_id in ('NAS1', 'NAS2')");
            DBManagement.Instance.Execute("insert into tb_eqp_list(eqp_id, ftp_path) values('NAS1', 'ftp://127.0.0.1:2131/'), ('NAS2', '127.0.0.1:2139')");
            using var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p 2131 -d {folder}") { UseShellExecute = false });
            try
            {
                FTPChecker.Instance.ReserveLoading();
                Assert.True(SpinWait.SpinUntil(() => FTPChecker.Instance.GetState("NAS1") == "Y" && FTPChecker.Instance.GetState("NAS2") == "N", 20000));
                // With a path other than the stored one, the two-argument GetState is expected to
                // give "-" instead of the state.
                Assert.Equal("Y", FTPChecker.Instance.GetState("NAS1", "ftp://127.0.0.1:2131/"));
                Assert.Equal("-", FTPChecker.Instance.GetState("NAS1", "ftp://127.0.0.1:2132/"));
                Assert.True(SpinWait.SpinUntil(() => Row("NAS1_NAS") == "ON" && Row("NAS2_NAS") == "OFF", 5000));
            }
            finally
            {
                ftp.Kill();
            }
            Assert.True(SpinWait.SpinUntil(() => FTPChecker.Instance.GetState("NAS1") == "N" && Row("NAS1_NAS") == "OFF", 20000));

            DBManagement.Instance.Execute("delete from tb_eqp_list where eqp_id = 'NAS2'");
            FTPChecker.Instance.ReserveLoading();
            Assert.True(SpinWait.SpinUntil(() => FTPChecker.Instance.GetState("NAS2") == "-" && Row("NAS2_NAS") == null, 20000));
        }
    }
}
