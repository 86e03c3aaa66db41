using System;
using System.Threading;

namespace SELDEREX.Helper
{
    /// <summary>
    /// Runs actions from worker threads on the Unity main thread through its SynchronizationContext.
    /// </summary>
    public static class MainThreadDispatcher
    {
        private static SynchronizationContext _mainThreadContext;

        /// <summary>
        /// Must be called on the main thread.
        /// </summary>
        public static void Init()
        {
            _mainThreadContext = SynchronizationContext.Current;
        }

        public static void ExecuteOnMainThread(Action action)
        {
            if (_mainThreadContext == null)
            {
                throw new InvalidOperationException("MainThreadDispatcher.Init was not called on a thread with a SynchronizationContext.");
            }

            _mainThreadContext.Post(_ => action(), null);
        }
    }
}
