// Stand-in replacing the maker's DOBS.Framework (own code written from its callers).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace DOBS.Framework
{
    /// <summary>
    /// Appends lines to a daily file &lt;FolderName&gt;/&lt;LogTitle&gt;_yyyyMMdd.log. The public
    /// read/write properties are what an XML element deserializes into; writing works whether or
    /// not Start was called. Each write opens, appends and closes the file.
    /// </summary>
    public class TextLogger
    {
        private static readonly object sFileLock = new object();
        private static readonly Encoding sUtf8 = new UTF8Encoding(false);
        private DateTime mCleanedOn = DateTime.MinValue;

        public string FolderName { get; set; } = "Log";
        public string LogTitle { get; set; } = "Log";
        /// <summary>Files older than this many days are deleted; 0 or less keeps them all.</summary>
        public int BackupDay { get; set; } = 30;
        public Loggers.eRollingStyle RollingStyle { get; set; } = Loggers.eRollingStyle.Date;
        /// <summary>The lowest level written.</summary>
        public Loggers.eLevel WriteLevel { get; set; } = Loggers.eLevel.INFO;
        /// <summary>Kept as given; the line layout is fixed.</summary>
        public string Pattern { get; set; }

        public TextLogger()
        {
        }

        public TextLogger(string pFolderName, string pLogTitle, int pBackupDay, Loggers.eRollingStyle pLogMode, Loggers.eLevel pWriteLevel = Loggers.eLevel.INFO, string pPattern = null)
        {
            FolderName = pFolderName;
            LogTitle = pLogTitle;
            BackupDay = pBackupDay;
            RollingStyle = pLogMode;
            WriteLevel = pWriteLevel;
            Pattern = pPattern;
        }

        /// <summary>Registers the logger with Loggers.Stop and creates its folder; pCleanNow deletes old files at once.</summary>
        public void Start(bool pCleanNow)
        {
            Loggers.Add(this);
            lock (sFileLock)
            {
                Directory.CreateDirectory(Folder());
                if (pCleanNow) Clean(DateTime.Today);
            }
        }

        /// <summary>Unregisters the logger. Nothing is held open, so there is nothing to flush.</summary>
        public void Stop()
        {
            Loggers.Remove(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string DEBUG(string pLog) => Level(Loggers.eLevel.DEBUG, pLog);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string INFO(string pLog) => Level(Loggers.eLevel.INFO, pLog);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string WARN(string pLog) => Level(Loggers.eLevel.WARN, pLog);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string ERROR(string pLog) => Level(Loggers.eLevel.ERROR, pLog);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string DEBUG(Func<string> pLog) => Level(Loggers.eLevel.DEBUG, pLog);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string INFO(Func<string> pLog) => Level(Loggers.eLevel.INFO, pLog);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string WARN(Func<string> pLog) => Level(Loggers.eLevel.WARN, pLog);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string ERROR(Func<string> pLog) => Level(Loggers.eLevel.ERROR, pLog);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string ERROR(Exception e) => e == null ? null : Level(Loggers.eLevel.ERROR, e.ToString());

        // Frame 0 is this method, 1 the public level method, 2 its caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string Level(Loggers.eLevel pLevel, string pLog)
        {
            if (WriteLevel > pLevel || pLog == null) return null;
            return Write(pLevel, pLog, new StackTrace().GetFrame(2)?.GetMethod(), null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string Level(Loggers.eLevel pLevel, Func<string> pLog)
        {
            if (WriteLevel > pLevel || pLog == null) return null;
            return Write(pLevel, pLog(), new StackTrace().GetFrame(2)?.GetMethod(), null);
        }

        /// <summary>
        /// Appends "[yyyy-MM-dd HH:mm:ss.fff][LEVEL][Type.Method] text" to today's file, deletes
        /// files older than BackupDay (once a day), hands (level, text) to pMirror when given, and
        /// returns the line. The level filter is the caller's business.
        /// </summary>
        protected string Write(Loggers.eLevel pLevel, string pText, MethodBase pMethod, Action<Loggers.eLevel, string> pMirror)
        {
            DateTime now = DateTime.Now;
            string source = pMethod == null ? "" : (pMethod.DeclaringType == null ? pMethod.Name : pMethod.DeclaringType.Name + "." + pMethod.Name);
            string line = $"[{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}][{pLevel}][{source}] {pText}";

            lock (sFileLock)
            {
                try
                {
                    string folder = Folder();
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, $"{LogTitle}_{now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log"), line + Environment.NewLine, sUtf8);
                    if (mCleanedOn != now.Date) Clean(now.Date);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            pMirror?.Invoke(pLevel, pText);
            return line;
        }

        private string Folder() => string.IsNullOrEmpty(FolderName) ? "." : FolderName;

        // Deletes this logger's files whose name date (or, failing that, write time) is more than
        // BackupDay days before pToday. Called under sFileLock.
        private void Clean(DateTime pToday)
        {
            mCleanedOn = pToday;
            if (BackupDay <= 0) return;
            DateTime limit = pToday.AddDays(-BackupDay);
            string prefix = LogTitle + "_";
            try
            {
                foreach (string file in Directory.GetFiles(Folder(), prefix + "*.log"))
                {
                    string stamp = Path.GetFileNameWithoutExtension(file).Substring(prefix.Length);
                    DateTime day = DateTime.TryParseExact(stamp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime named)
                        ? named : File.GetLastWriteTime(file).Date;
                    if (day < limit)
                    {
                        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
