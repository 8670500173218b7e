namespace PELRIMEX.Logic.Processor
{
    /// <summary>
    /// 공유 폴더의 비전 결과 파일을 가져옵니다.
    /// </summary>
    internal class DavinciManagement
    {
        internal static DavinciManagement Instance { get; } = new DavinciManagement();

        internal string ShareFolder { get; set; } = string.Empty;
        internal int AddDays { get; set; }
        internal long CheckCycle { get; set; } = 1000;
        internal long BackupDay { get; set; } = 30;

        internal void Start()
        {
            // filled by issue "Vision result file import (system type 2)"
        }

        internal void Stop()
        {
            // filled by issue "Vision result file import (system type 2)"
        }
    }
}
