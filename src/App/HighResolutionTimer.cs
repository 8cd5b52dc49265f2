using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace App
{
    /// <summary>
    /// Measures elapsed time with the performance counter when the device has one, otherwise with
    /// the millisecond tick count.
    /// </summary>
    class HighResolutionTimer
    {
        [DllImport("CoreDll.dll")]
        internal static extern int QueryPerformanceFrequency(ref long lpPerformanceFrequency);

        [DllImport("CoreDll.dll")]
        internal static extern int QueryPerformanceCounter(ref long lpPerformanceCount);

        private long frequency;
        private bool usePerformanceCounter;

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public HighResolutionTimer()
        {
            // A zero return means there is no performance counter, so frequency is set to 1000
            // ticks per second to match TickCount.
            if (QueryPerformanceFrequency(ref frequency) == 0)
            {
                frequency = 1000;
            }
            else
            {
                usePerformanceCounter = true;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public long GetTimestamp()
        {
            long rv;
            if (usePerformanceCounter == true)
            {
                rv = 0;
                QueryPerformanceCounter(ref rv);
            }
            else
            {
                // Tick-count timestamps are milliseconds and must be passed back to
                // GetElapsedMicroseconds on the same instance.
                return System.Environment.TickCount;
            }
            return rv;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private long GetInterval(long now, long before, long maxValue)
        {
            if (now >= before)
            {
                return now - before;
            }
            else
            {
                return now + maxValue - before;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public long GetElapsedMicroseconds(long now, long before)
        {
            if (usePerformanceCounter == true)
            {
                // Scales the counter ticks to microseconds. Example: 3000 ticks at a frequency of
                // 3,000,000 gives 1000.
                return 1000000 * GetInterval(now, before, long.MaxValue) / frequency;
            }
            else
            {
                // Tick-count intervals are in milliseconds, so multiplying by 1000 gives
                // microseconds.
                return GetInterval(now, before, int.MaxValue) * 1000;
            }
        }
    }
}
