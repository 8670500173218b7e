// Stand-in replacing the maker's DOBS.Framework (own code written from its callers).
using System.Collections.Generic;

namespace DOBS.Framework
{
    /// <summary>Shared logger enums and the list of started loggers.</summary>
    public static class Loggers
    {
        /// <summary>How log files roll over: one file per day.</summary>
        public enum eRollingStyle
        {
            Date = 0,
        }

        /// <summary>Log levels; a logger writes its level and the ones above it. Nothing is written at NONE.</summary>
        public enum eLevel
        {
            DEBUG = 0,
            INFO = 1,
            WARN = 2,
            ERROR = 3,
            NONE = 4,
        }

        private static readonly List<TextLogger> sStarted = new List<TextLogger>();

        internal static void Add(TextLogger pLogger)
        {
            lock (sStarted)
            {
                if (!sStarted.Contains(pLogger)) sStarted.Add(pLogger);
            }
        }

        internal static void Remove(TextLogger pLogger)
        {
            lock (sStarted) sStarted.Remove(pLogger);
        }

        /// <summary>Stops every logger that was started.</summary>
        public static void Stop()
        {
            TextLogger[] started;
            lock (sStarted) started = sStarted.ToArray();
            foreach (var logger in started) logger.Stop();
        }
    }
}
