/*
 * Runs an action on a thread-pool thread and swallows any exception it throws, so a failure cannot
 * end the process.
 */
using System;
using System.Threading;

namespace ICNetHotTool
{
    internal static class BackgroundRunner
    {
        public static void Run(Action action)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { action(); }
                catch { }
            });
        }
    }
}
