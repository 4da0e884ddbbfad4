// Stand-in for the platform's threading utilities (BrariVan.Utility.Threading).
using System;
using System.Threading;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Utility.Threading
{
    public interface IThreadable
    {
        void Run(ThreadWorker threadWorker);
    }

    /// <summary>
    /// Runs one unit of work on the thread pool.
    /// </summary>
    public class ThreadWorker
    {
        private readonly string _id;
        private readonly IThreadable _work;

        public ThreadWorker(string id, IThreadable work)
        {
            _id = id;
            _work = work;
        }

        /// <summary>
        /// Starts the work and returns a handle that is signalled when Run ends, also when it throws.
        /// </summary>
        public WaitHandle[] StartPooledThread()
        {
            ManualResetEvent done = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    _work.Run(this);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Thread worker {0} failed", _id);
                }
                finally
                {
                    done.Set();
                }
            });
            return new WaitHandle[] { done };
        }
    }
}
