/*
 * Derives two task types from the base: one adds a callback toggle, and the other adds an interval
 * and an elapsed time.
 */
using System;

namespace App
{
    class ReadyTask : TaskBase
    {
        public ContactSettings.Toggle Callback;
    }

    class DelayedTask : TaskBase
    {
        public TimeSpan Interval;
        public TimeSpan Elapsed;
    }
}
