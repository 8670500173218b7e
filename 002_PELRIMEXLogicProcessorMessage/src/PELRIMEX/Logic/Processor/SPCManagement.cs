using System;

namespace PELRIMEX.Logic.Processor
{
    /// <summary>
    /// SPC+ 서버에 보고합니다.
    /// </summary>
    internal class SPCManagement
    {
        internal static SPCManagement Instance { get; } = new SPCManagement();

        internal string Address { get; set; } = string.Empty;
        internal int RetryCount { get; set; } = 3;
        internal long BackupDay { get; set; } = 30;
        internal int DelCurProductTime { get; set; }

        internal void Start()
        {
            // filled by issue "SPC+ reports (system type 2)"
        }

        internal void Stop()
        {
            // filled by issue "SPC+ reports (system type 2)"
        }

        internal void SendType1(string pUserID, DateTime pTime) => throw new NotImplementedException(); // filled by issue "SPC+ reports (system type 2)"
    }
}
