using PELRIMEX.Processor;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELRIMEX.Tests
{
    /// <summary>
    /// Starts the program once, as Program.Main does (Manager on its own UI thread), with the
    /// Config.xml beside the test assembly (the private PostgreSQL), in system type 1.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        internal Manager Manager { get; private set; }
        internal UI.FrmMain Form => (UI.FrmMain)Manager.MainForm;

        public ProgramFixture() : this(1) { }

        protected ProgramFixture(int pSystemType)
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml");
            File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config), "<SystemType>.*</SystemType>", $"<SystemType>{pSystemType}</SystemType>"));
            // Mono lists TIME_WAIT sockets as listeners, and the program refuses a port so listed:
            // wait out the sockets that a run just before this one left.
            Assert.True(SpinWait.SpinUntil(() => !Listening(4700) && !Listening(4750), 90000), "ports 4700/4750 stay taken");
            using var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ApplicationConfiguration.Initialize();
                Manager = new Manager();
                Manager.MainForm.Shown += (s, e) => shown.Set();
                Application.Run(Manager);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(60000), "the main window did not show");
            Assert.True(SpinWait.SpinUntil(() => (pSystemType != 1 || Listening(4700)) && Listening(4750), 10000), "the listeners did not start");
        }

        private static bool Listening(int pPort) => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(_l => _l.Port == pPort);

        internal T OnForm<T>(Func<T> pFunc) => (T)Form.Invoke(pFunc);

        internal T Control<T>(string pName) where T : Control => OnForm(() => (T)Form.Controls.Find(pName, true)[0]);

        public void Dispose()
        {
            if (!Form.IsDisposed)
                OnForm(() => { CmdManagement.Instance.Process("exit"); return 0; });
        }
    }

    /// <summary>The program in system type 2 (run apart from type 1: see scripts/run.sh).</summary>
    public class DispatcherFixture : ProgramFixture
    {
        public DispatcherFixture() : base(2) { }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    [CollectionDefinition("Dispatcher")]
    public class DispatcherCollection : ICollectionFixture<DispatcherFixture> { }
}
