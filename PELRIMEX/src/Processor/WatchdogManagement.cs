/*
 * Once a second checks whether any process named WatchdogAgent runs and shows it on the main form.
 * Start keeps the cancellation source that Stop cancels.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace PELRIMEX.Processor
{
    /// <summary>
    /// 1초마다 WatchdogAgent 프로세스가 실행 중인지 확인하여 화면에 표시합니다.
    /// </summary>
    internal class WatchdogManagement
    {
        internal static WatchdogManagement Instance { get; } = new WatchdogManagement();

        private CancellationTokenSource mCancel;

        internal void Start() => mCancel = ExternalMethods.Repeat(_token =>
        {
            try
            {
                bool running = Process.GetProcessesByName("WatchdogAgent").Length > 0;
                // Skipped while exiting (Form is null) or before the form's window exists.
                if (LogicManagement.Form?.IsHandleCreated == true)
                    LogicManagement.Form.UpdateWatchdogState(running);
            }
            catch (Exception) { }
        }, () => 1000);

        /// <summary>
        /// Calling Stop before Start does nothing.
        /// </summary>
        internal void Stop() => mCancel?.Cancel();
    }
}
