// Stand-in for the platform's common utilities (BrariVan.Utility.Common).
using System.Threading;

namespace BrariVan.Utility.Common
{
    public static class ValueUtility
    {
        public static bool IsEmptyOrNullString(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotEmptyOrNullString(string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }

    public static class SystemUtility
    {
        public static int CurrentThreadId
        {
            get { return Thread.CurrentThread.ManagedThreadId; }
        }

        public static string GetAssemblyVersionAsString(object instance)
        {
            return instance.GetType().Assembly.GetName().Version.ToString();
        }
    }

    /// <summary>
    /// Runs from its creation until Stop.
    /// </summary>
    public class Stopwatch
    {
        private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

        public Stopwatch Stop()
        {
            _watch.Stop();
            return this;
        }

        public double ElapsedSeconds()
        {
            return _watch.Elapsed.TotalSeconds;
        }
    }
}
