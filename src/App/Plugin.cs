global using JobKind = App.Job.JobKind;
using System;

namespace App
{
    partial class Timer2
    {
        public TimerMode Mode;
        public TimeSpan Duration;
        public double OutgoingRate;
        public double Rate;

        /// <summary>
        /// Mode takes the enum default, and the duration and both rates all start at zero.
        /// </summary>
        public Timer2()
        {
            this.Mode = default(TimerMode);
            this.Duration = new TimeSpan();
            this.OutgoingRate = 0;
            this.Rate = 0;
        }
    }

    enum TimerMode : byte
    {
        None = 0,
        Day = 1,
        Evening = 2,
        Night = 3,
    }

    partial class Job
    {
        public enum JobKind : byte
        {
            Basic = 0,
            Pinned = 1,
            Listed = 2,
            ListedAlt = 3,
            Prefix = 4,
        }

        public JobKind Kind;
        public ushort BillingStep;
        public TaskBase DayPart;
        public DelayedTask NightPart;
        public ReadyTask OffPeakPart;
        public string Label;

        public Job(JobKind kind)
        {
            this.Kind = kind;
            // Every new job starts with a step of 1, not 0, so an unset step never reads as zero.
            this.BillingStep = 1;
            // DayPart is always created, so it is never null after construction, unlike the night
            // and off-peak parts.
            this.DayPart = new TaskBase();
            this.NightPart = null;
            this.OffPeakPart = null;
            this.Label = null;
        }
    }
}
