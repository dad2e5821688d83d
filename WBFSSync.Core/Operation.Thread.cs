using System;
using System.Threading;

namespace WBFSSync
{
    /// <summary>
    /// Base class for operations,
    /// which are actually threads, duplicates Thread class interface
    /// </summary>
    public partial class Operation
    {
        /// <summary>
        /// An operation whose thread was never assigned counts as not alive, the same as one that
        /// has finished.
        /// </summary>
        public bool Alive { get { if (AsyncThread == null) return false; else return AsyncThread.IsAlive; } }

        /// <summary>
        /// Alive is derived from this thread, so an operation only counts as active while this
        /// thread is set and still running.
        /// </summary>
        public Thread AsyncThread = null;
    }
}
