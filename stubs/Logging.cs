// Stand-in for the platform's logging (BrariVan.Utility.Common.Logging): one line an entry on
// standard error. The BRARIVAN_LOG environment variable sets the level: Error, Warn, Info (the
// default), Timing, Debug or Trace; each level includes those before it.
using System;

namespace BrariVan.Utility.Common.Logging
{
    public class LoggingCategory
    {
        private readonly string _name;

        public LoggingCategory(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }

    public class LoggingMarker
    {
        private readonly string _name;

        public LoggingMarker(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }
    }

    public static class Log
    {
        private enum Level
        {
            Error,
            Warn,
            Info,
            Timing,
            Debug,
            Trace
        }

        private static readonly Level CurrentLevel = ReadLevel();
        private static readonly object WriteLock = new object();

        private static Level ReadLevel()
        {
            Level level;
            string setting = Environment.GetEnvironmentVariable("BRARIVAN_LOG");
            return Enum.TryParse(setting, true, out level) ? level : Level.Info;
        }

        private static bool IsEnabled(Level level)
        {
            return level <= CurrentLevel;
        }

        /// <summary>
        /// Returns a running stopwatch when tracing is on, else null.
        /// </summary>
        public static Stopwatch TraceIn(LoggingCategory category)
        {
            if (!IsEnabled(Level.Trace))
            {
                return null;
            }
            Write("TRACE", category.Name, "in");
            return new Stopwatch();
        }

        public static void TraceOut(LoggingCategory category, Stopwatch stopwatch)
        {
            if (IsEnabled(Level.Trace))
            {
                Write("TRACE", category.Name, "out" + (stopwatch == null ? "" : " after " + stopwatch.ElapsedSeconds() + " s"));
            }
        }

        public static bool IsTimingLoggingEnabledForCategory(LoggingCategory category)
        {
            return IsEnabled(Level.Timing);
        }

        public static void Timing(LoggingMarker marker, LoggingCategory category, Stopwatch stopwatch, string text)
        {
            if (IsEnabled(Level.Timing))
            {
                Write("TIMING", category.Name, marker.Name + " " + stopwatch.ElapsedSeconds() + " s " + text);
            }
        }

        public static void Info(LoggingCategory category, string format, params object[] args)
        {
            if (IsEnabled(Level.Info))
            {
                Write("INFO", category.Name, string.Format(format, args));
            }
        }

        /// <summary>
        /// Written whatever the level.
        /// </summary>
        public static void InfoForce(LoggingCategory category, string text)
        {
            Write("INFO", category.Name, text);
        }

        public static void Debug(LoggingCategory category, string text)
        {
            if (IsEnabled(Level.Debug))
            {
                Write("DEBUG", category.Name, text);
            }
        }

        public static void Debug(string format, params object[] args)
        {
            if (IsEnabled(Level.Debug))
            {
                Write("DEBUG", "-", string.Format(format, args));
            }
        }

        public static void Warn(LoggingCategory category, string text)
        {
            if (IsEnabled(Level.Warn))
            {
                Write("WARN", category.Name, text);
            }
        }

        public static void Warn(Exception exception, string format, params object[] args)
        {
            if (IsEnabled(Level.Warn))
            {
                Write("WARN", "-", string.Format(format, args) + Describe(exception));
            }
        }

        public static void Error(LoggingCategory category, Exception exception, string text)
        {
            Write("ERROR", category.Name, text + Describe(exception));
        }

        public static void Error(LoggingCategory category, string format, params object[] args)
        {
            Write("ERROR", category.Name, string.Format(format, args));
        }

        public static void Error(Exception exception, string format, params object[] args)
        {
            Write("ERROR", "-", string.Format(format, args) + Describe(exception));
        }

        private static string Describe(Exception exception)
        {
            return " - " + exception.GetType().Name + ": " + exception.Message;
        }

        internal static void Write(string level, string source, string text)
        {
            lock (WriteLock)
            {
                Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, source,
                    text.Replace(Environment.NewLine, " "));
            }
        }
    }
}
