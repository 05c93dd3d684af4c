using System;
using System.Diagnostics;

namespace ZalriTra.Server
{
    /// <summary>
    /// CPU use of this process in percent of all cores, measured since the previous call (the
    /// first call measures since the process started).
    /// </summary>
    public static class CpuUsage
    {
        private static readonly object ourLock = new object();
        private static TimeSpan ourLastProcessorTime;
        private static DateTime ourLastTime = Process.GetCurrentProcess().StartTime.ToUniversalTime();

        public static float GetUsage()
        {
            lock (ourLock)
            {
                var now = DateTime.UtcNow;
                var processorTime = Process.GetCurrentProcess().TotalProcessorTime;
                var wallTime = (now - ourLastTime).TotalMilliseconds;
                var usedTime = (processorTime - ourLastProcessorTime).TotalMilliseconds;
                ourLastTime = now;
                ourLastProcessorTime = processorTime;

                if (wallTime <= 0)
                {
                    return 0f;
                }

                return (float)(usedTime / wallTime / Environment.ProcessorCount * 100.0);
            }
        }
    }
}
