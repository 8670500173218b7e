/*
 * Wraps the framework text logger as a process-wide singleton whose settings are deserialized from
 * configuration XML by Init and can be written back out as XML by Save. Each level method compares
 * its level with WriteLevel and returns null when the entry is filtered out. Otherwise it passes
 * the text and the calling method, taken one stack frame up, to the base Write. SetLevel stores a
 * new level in the database before applying it to the running instance, then echoes the result to
 * the main form's log view. Instance stays null until Init has run.
 */
using DOBS.Framework;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace PELRIMEX.Processor
{
    public partial class LogManagement : TextLogger
    {
        #region Singleton Variables
        /// <summary>
        /// Assigned only by Init, and only on its first successful call.
        /// </summary>
        private static LogManagement mInstance;
        public static LogManagement Instance { get => mInstance; }
        #endregion
        #region Constructor
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build the instance in Init;
        /// this one does not call Start itself.
        /// </summary>
        public LogManagement() : base()
        {
        }
        public LogManagement(string pFolderName, string pLogTitle, int pBackupDay, DOBS.Framework.Loggers.eRollingStyle pLogMode, DOBS.Framework.Loggers.eLevel pWriteLevel = DOBS.Framework.Loggers.eLevel.INFO, string pPattern = null) : base(pFolderName, pLogTitle, pBackupDay, pLogMode, pWriteLevel, pPattern)
        {
            // Built with explicit settings, the logger starts writing immediately.
            Start(true);
        }
        #endregion
        #region Init
        public static void Init()
        {
            // Once the instance exists, later calls do nothing.
            if (mInstance == null)
            {
                // Creates the configured log folder first if it is absent.
                if (!Directory.Exists(Information.Config.LogPath)) { Directory.CreateDirectory(Information.Config.LogPath); }
                try
                {
                    // The LogInfo element is re-encoded as UTF-8 bytes and deserialized into a
                    // LogManagement, so its child elements must match the members the class
                    // exposes to XmlSerializer.
                    using (MemoryStream xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(Information.Config.LogInfo.OuterXml)))
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(LogManagement));
                        mInstance = (LogManagement)xml.Deserialize(xmlStream);
                    }
                }
                catch (Exception)
                {
                    // A deserialization failure reaches the caller and leaves Instance null.
                    throw;
                }
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// 로그 레벨을 조정합니다.
        /// </summary>
        /// <param name="pLevel"></param>
        public void SetLevel(int pLevel)
        {
            string pLog = string.Empty;
            try
            {
                // The database row is updated before the in-memory level, so if Execute throws,
                // the running level stays as it was and the failure is logged by the catches
                // below.
                pLog = $"update tb_enviroment set value_i = {pLevel} where code1 = 'SERVER' and code2 = 'LOG_LEVEL' ";
                DBManagement.Instance.Execute(pLog, 3);
                // Only 0 up to one less than the enum's member count is applied; with five
                // members, 7 would be stored in the database but leave WriteLevel unchanged.
                if (pLevel >= 0 && pLevel < Enum.GetValues(typeof(DOBS.Framework.Loggers.eLevel)).Length)
                {
                    Instance.WriteLevel = (DOBS.Framework.Loggers.eLevel)pLevel;
                }
                // INFO returns null when the new level filters INFO out, for example after
                // switching to ERROR, and then nothing is mirrored.
                pLog = Instance.INFO($"서버 로그 레벨 설정 완료. - {pLevel}");
                // The form gets only the text after the last ']' and the character that follows
                // it; for an entry ending in "] done" it shows "done".
                if (pLog != null)
                    ((UI.FrmMain)Manager.Instance.MainForm).AddLog(pLog.Substring(pLog.LastIndexOf(']') + 2, pLog.Length - (pLog.LastIndexOf(']') + 2)), default, true);
            }
            catch (System.Data.SqlClient.SqlException sqle)
            {
                // ERROR returns null when the level is above ERROR, and then nothing is mirrored.
                pLog = Instance.ERROR($"SqlException - 서버 로그 레벨 설정 실패.\r\n{sqle}");
                if (pLog != null)
                    ((UI.FrmMain)Manager.Instance.MainForm).AddLog(pLog.Substring(pLog.LastIndexOf(']') + 2, pLog.Length - (pLog.LastIndexOf(']') + 2)), System.Drawing.Color.Red, true);
            }
            catch (Exception e)
            {
                // Any other failure is logged and mirrored in red the same way.
                pLog = Instance.ERROR($"서버 로그 레벨 설정 실패.\r\n{e}");
                if (pLog != null)
                    ((UI.FrmMain)Manager.Instance.MainForm).AddLog(pLog.Substring(pLog.LastIndexOf(']') + 2, pLog.Length - (pLog.LastIndexOf(']') + 2)), System.Drawing.Color.Red, true);
            }
        }
        /// <summary>
        /// 디버깅 수준의 로그를 기록합니다.
        /// </summary>
        /// <param name="pLog"></param>
        /// <returns></returns>
        public override string DEBUG(string pLog)
        {
            // Returns null instead of writing when WriteLevel is above DEBUG; frame 1 of a new
            // stack trace is the method that called DEBUG, and it is handed to Write with the
            // text.
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.DEBUG) return null;
            return Write(DOBS.Framework.Loggers.eLevel.DEBUG, pLog, new StackTrace().GetFrame(1).GetMethod(), MainFormLog);
        }

        public override string DEBUG(Func<string> pLog)
        {
            // The delegate form builds the message only after the level check passes, and a null
            // delegate yields null.
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.DEBUG || pLog == null) return null;
            return Write(DOBS.Framework.Loggers.eLevel.DEBUG, pLog.Invoke(), new StackTrace().GetFrame(1).GetMethod(), MainFormLog);
        }
        /// <summary>
        /// 정보 수준의 로그를 기록합니다.
        /// </summary>
        /// <param name="pLog"></param>
        /// <returns></returns>
        public override string INFO(string pLog)
        {
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.INFO) return null;
            return Write(DOBS.Framework.Loggers.eLevel.INFO, pLog, new StackTrace().GetFrame(1).GetMethod(), MainFormLog);
        }

        /// <summary>
        /// Deferred-message form of INFO; the delegate runs only when INFO is enabled.
        /// </summary>
        public override string INFO(Func<string> pLog)
        {
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.INFO) return null;
            return Write(DOBS.Framework.Loggers.eLevel.INFO, pLog.Invoke(), new StackTrace().GetFrame(1).GetMethod(), MainFormLog);
        }
        /// <summary>
        /// 경고 수준의 로그를 기록합니다.
        /// </summary>
        /// <param name="pLog"></param>
        /// <returns></returns>
        public override string WARN(string pLog)
        {
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.WARN) return null;
            return Write(DOBS.Framework.Loggers.eLevel.WARN, pLog, new StackTrace().GetFrame(1).GetMethod(), MainFormLog);
        }

        public override string WARN(Func<string> pLog)
        {
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.WARN || pLog == null) return null;
            // Passes null as Write's last argument where the string overload passes MainFormLog.
            return Write(DOBS.Framework.Loggers.eLevel.WARN, pLog.Invoke(), new StackTrace().GetFrame(1).GetMethod(), null);
        }
        /// <summary>
        /// 오류 수준의 로그를 기록합니다.
        /// </summary>
        /// <param name="pLog"></param>
        /// <returns></returns>
        public override string ERROR(string pLog)
        {
            // A null message gives a null result, the same as a filtered one.
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.ERROR || pLog == null) return null;
            return Write(DOBS.Framework.Loggers.eLevel.ERROR, pLog, new StackTrace().GetFrame(1).GetMethod(), MainFormLog);
        }
        /// <summary>
        /// 오류 수준의 로그를 기록합니다.
        /// </summary>
        /// <param name="pLog"></param>
        /// <returns></returns>
        public override string ERROR(Func<string> pLog)
        {
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.ERROR || pLog == null) return null;
            return Write(DOBS.Framework.Loggers.eLevel.ERROR, pLog.Invoke(), new StackTrace().GetFrame(1).GetMethod(), MainFormLog);
        }
        /// <summary>
        /// 오류 수준의 로그를 기록합니다.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public override string ERROR(Exception e)
        {
            // The entry is the exception's message followed by its stack trace.
            if (WriteLevel > DOBS.Framework.Loggers.eLevel.ERROR || e == null) return null;
            string pLog = $"{e.Message} {e.StackTrace}";
            Write(DOBS.Framework.Loggers.eLevel.ERROR, pLog, new StackTrace().GetFrame(1).GetMethod(), MainFormLog);
            // Returns the composed text rather than what Write returns.
            return pLog;
        }

        /// <summary>
        /// Serializes the singleton held in mInstance, which need not be this object, to pFileName
        /// as indented XML and replaces any existing file.
        /// </summary>
        public void Save(string pFileName)
        {
            using (StreamWriter sw = new StreamWriter(pFileName, false, Encoding.UTF8))
            {
                var s = string.Empty;
                using (MemoryStream xmlStream = new MemoryStream())
                {
                    var tmpLog = mInstance;
                    XmlSerializer x = new XmlSerializer(typeof(LogManagement));
                    // No byte-order mark here: the StreamWriter above writes the file's only one.
                    XmlTextWriter writer = new XmlTextWriter(xmlStream, new UTF8Encoding(false));
                    writer.Formatting = Formatting.Indented;
                    x.Serialize(writer, tmpLog);
                    tmpLog = null;

                    // The in-memory XML bytes are decoded to text and then written through the
                    // StreamWriter, which encodes them as UTF-8 again.
                    s = Encoding.UTF8.GetString(xmlStream.ToArray());
                    xmlStream.Close();
                }
                sw.Write(s);
                sw.Close();
            }
        }
        #endregion
    }
}
