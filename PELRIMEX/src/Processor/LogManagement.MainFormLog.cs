using System;
using System.Drawing;

namespace PELRIMEX.Processor
{
    public partial class LogManagement
    {
        /// <summary>
        /// 기록한 로그를 메인 화면의 로그 목록에도 보여줍니다. (ERROR 는 빨간색)
        /// </summary>
        private void MainFormLog(DOBS.Framework.Loggers.eLevel pLevel, string pLog)
        {
            try
            {
                LogicManagement.Form?.AddLog(pLog, pLevel == DOBS.Framework.Loggers.eLevel.ERROR ? Color.Red : (Color?)null);
            }
            catch (Exception) { }
        }
    }
}
