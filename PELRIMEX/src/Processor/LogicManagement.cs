using DOBS.Framework;
using PELRIMEX.Comunication.Wrap;
using PELRIMEX.Information;
using System.Collections.Concurrent;
using System.Threading;

namespace PELRIMEX.Processor
{
    /// <summary>
    /// 로직 엔진을 만들고 엔진의 상태 변경을 화면에 연결합니다.
    /// </summary>
    internal class LogicManagement
    {
        internal static LogicManagement Instance { get; } = new LogicManagement();

        /// <summary>새 연결의 생존 확인 시간 (초)</summary>
        internal long TCPAliveTime { get; set; } = 60;

        internal string Version => typeof(Logic.Engine).Assembly.GetName().Version.ToString();

        private Logic.Engine mEngine;

        internal void Load()
        {
            ConcurrentDictionary<string, Common> jpcUsers = JPCAgent.Instance.Users;
            DOBS.Framework.DB.MSSQL.Engine db = DBManagement.Instance;
            TextLogger logger = LogManagement.Instance;
            if (Config.SystemType == 1)
            {
                ConcurrentDictionary<string, Common> eqpUsers = RequestorAgent.Instance.Users;
                mEngine = new Logic.Engine(ref eqpUsers, ref jpcUsers, ref db, ref logger);
            }
            else
            {
                mEngine = new Logic.Engine(ref jpcUsers, ref db, ref logger, Config.SystemType);
            }
            mEngine.OnChangeFTPState += (pDevice, pAddress, pState) => Form?.UpdateEQPState($"{pDevice}_NAS", pAddress, pState);
            mEngine.OnChangeUserState += (pUser, pIsLogOn) =>
            {
                if (pUser.Type == "JPC")
                    Form?.UpdateJPCState(Config.SystemType == 1 ? pUser.Name : pUser.EqpList, pUser.IP, pUser.ID, pIsLogOn);
                else
                    Form?.UpdateEQPState(pUser.ID, pUser.IP, pIsLogOn);
            };
        }

        internal void Release()
        {
            if (mEngine == null)
                return;
            mEngine.Stop();
            // 종료 처리는 UI 쓰레드에서 실행되므로, 기다리는 동안 작업이 화면을 Invoke 할 수 있게 메세지를 처리합니다.
            while (!mEngine.IsComplete)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }
            mEngine.Dispose();
            mEngine = null;
        }

        /// <summary>
        /// 메인 화면. 종료 중에는 null: 종료 처리 (UI 쓰레드) 가 기다리는 작업이 화면을 Invoke 하면 서로 기다리게 됩니다.
        /// </summary>
        internal static UI.FrmMain Form => Manager.Instance?.IsExit == false ? Manager.Instance.MainForm as UI.FrmMain : null;
    }
}
