using System;
using System.Diagnostics;
using System.Threading;

namespace SyreTra.Tests
{
    /// <summary>
    /// Waits for what devices, stand-ins and timers do on their own threads.
    /// </summary>
    internal static class Poll
    {
        /// <summary>Polls until the condition holds or the time is up; true when it held.</summary>
        public static bool Until(Func<bool> condition, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
