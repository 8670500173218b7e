/*
 * Runs the commands typed into the main screen's command box and reports each result. Process
 * splits the text into words, passes them to Execute, and turns a null answer or any thrown
 * exception into a red "invalid command" line. It then writes the answer to the WARN log and to
 * the screen log, clears the command box, and on a bare "exit" closes the program. Execute picks a
 * case from the first word, the word count and the last word read as a number, so a wrong count or
 * value falls through to null.
 */
using System;
using System.Drawing;

namespace PELRIMEX.Processor
{
    /// <summary>
    /// 메인 화면의 Command 입력을 처리합니다.
    /// </summary>
    internal class CmdManagement
    {
        internal static CmdManagement Instance { get; } = new CmdManagement();

        /// <summary>true 이면 화면 로그 목록에 강제 로그만 추가됩니다.</summary>
        internal bool LogLock { get; private set; }

        /// <summary>
        /// Shown by "help", one entry per line; Process turns the line breaks into " / " for the
        /// file log.
        /// </summary>
        private static readonly string[] Help =
        {
            "help : 명령 목록",
            "loglevel <0~4> : 로그 레벨 (0 DEBUG, 1 INFO, 2 WARN, 3 ERROR, 4 NONE)",
            "s9f9 <sec> : S9F9 타임아웃",
            "ftptimeout <ms> : FTP 확인 타임아웃",
            "ftpdir <dir> : FTP 확인 폴더",
            "davincicycle <ms|s|m|h> <n> : Davinci 확인 주기",
            "backupday <spc|davinci> <day> : 백업 보관 일수",
            "sharefolder <path> : Davinci 공유 폴더",
            "delcurproduct <n> : 보고 완료 데이터 삭제 시간",
            "tcpalive <sec> : TCP 생존 확인 시간",
            "reload : 기준 정보 다시 읽기",
            "loglock : 화면 로그 잠금 / 해제",
            "exit : 프로그램 종료",
        };

        internal void Process(string pCommand)
        {
            UI.FrmMain form = (UI.FrmMain)Manager.Instance.MainForm;
            // Empty entries are dropped, so repeated spaces between words do not add empty
            // arguments.
            string[] args = pCommand.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string answer;
            try
            {
                // An exception thrown by an engine setter is logged and then answered like an
                // unknown command.
                answer = Execute(args);
            }
            catch (Exception ex)
            {
                answer = null;
                LogManagement.Instance.ERROR(ex);
            }
            // Only failures are drawn in red; a successful answer uses the list's default color.
            Color? color = answer == null ? Color.Red : (Color?)null;
            answer = answer ?? $"잘못된 명령입니다. (help 참고)";
            LogManagement.Instance.WARN(() => $"Command [{pCommand}] {answer.Replace("\r\n", " / ")}");
            form.AddLog($"[{pCommand}] {answer}", color, true);
            // The command box is searched for through all child controls and assumed to exist.
            form.Controls.Find("txtCommander", true)[0].Text = string.Empty;
            // This runs after the answer is logged and shown, so "프로그램 종료" appears before the form
            // closes. IsExit is set first, which makes LogicManagement.Form return null so engine
            // callbacks stop touching the form during shutdown.
            if (args[0] == "exit" && args.Length == 1)
            {
                Manager.Instance.IsExit = true;
                form.Close();
            }
        }

        /// <summary>
        /// 명령을 실행하고 응답을 돌려줍니다. 모르는 명령이나 잘못된 값이면 null.
        /// </summary>
        private string Execute(string[] args)
        {
            // The last word is read as a number only when there are at least two words, otherwise
            // -1. Every numeric check below needs at least 0, so a non-numeric value is always
            // rejected: "loglevel x" gives -1 and falls to null, while "backupday spc 7" gives 7.
            long value = args.Length > 1 && long.TryParse(args[args.Length - 1], out long number) ? number : -1;
            Logic.Engine engine = Logic.Engine.Instance;
            switch (args[0])
            {
                case "help" when args.Length == 1:
                    return "\r\n" + string.Join("\r\n", Help);
                // Only levels 0 to 4 are accepted, matching the help text.
                case "loglevel" when args.Length == 2 && value >= 0 && value <= 4:
                    LogManagement.Instance.SetLevel((int)value);
                    return $"로그 레벨 {value}";
                case "s9f9" when args.Length == 2 && value > 0:
                    engine.SetS9F9TimeoutTime(value);
                    return $"S9F9 타임아웃 {value} 초";
                case "ftptimeout" when args.Length == 2 && value > 0:
                    // The value shown is whatever the engine returns, which need not be the typed
                    // value.
                    return $"FTP 타임아웃 {engine.SetFtpTimeoutTime(value)} ms";
                case "ftpdir" when args.Length == 2:
                    engine.SetFtpCheckDir(args[1]);
                    return $"FTP 확인 폴더 {args[1]}";
                // The unit must be typed in lower case to match, and it is passed to the engine in
                // upper case.
                case "davincicycle" when args.Length == 3 && value > 0 && Array.IndexOf(new[] { "ms", "s", "m", "h" }, args[1]) >= 0:
                    engine.SetDavinciCycle(args[1].ToUpper(), value);
                    return $"Davinci 확인 주기 {value} {args[1]}";
                case "backupday" when args.Length == 3 && value >= 0 && (args[1] == "spc" || args[1] == "davinci"):
                    engine.SetBackupDay(args[1].ToUpper(), value);
                    return $"{args[1]} 백업 보관 {value} 일";
                case "sharefolder" when args.Length == 2:
                    engine.SetDavinciShareFolder(args[1]);
                    return $"Davinci 공유 폴더 {args[1]}";
                // The upper bound keeps the cast to int from overflowing; "delcurproduct
                // 3000000000" is rejected.
                case "delcurproduct" when args.Length == 2 && value >= 0 && value <= int.MaxValue:
                    engine.SetDelCurProductTime((int)value);
                    return $"보고 완료 데이터 삭제 시간 {value}";
                case "tcpalive" when args.Length == 2 && value >= 0:
                    // The new value is stored for later connections even if applying it to
                    // connected equipment fails; that error only shows in the answer.
                    LogicManagement.Instance.TCPAliveTime = value;
                    string error = engine.SetTCPAliveTimeoutTime(value);
                    return $"TCP 생존 확인 시간 {value} 초{(error == null ? "" : $" (연결된 설비 적용 실패 : {error})")}";
                case "reload" when args.Length == 1:
                    engine.ReloadInfo();
                    return "기준 정보 다시 읽기 완료";
                case "loglock" when args.Length == 1:
                    LogLock = !LogLock;
                    return $"화면 로그 잠금 {(LogLock ? "ON" : "OFF")}";
                // Only the answer text is produced here; Process does the actual closing.
                case "exit" when args.Length == 1:
                    return "프로그램 종료";
                default:
                    return null;
            }
        }
    }
}
