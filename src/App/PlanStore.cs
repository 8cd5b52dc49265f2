/*
 * Holds an ordered list of call plans read from a binary file and prices a finished call against
 * them. ChargeCall takes the first plan that matches the call and splits the call into one segment
 * per day, rounded to the plan's billing step. Each day is billed at off-peak or peak rates, and a
 * night window found by CountPeriodOverlap is cut out of peak days. Each piece is billed through
 * BillFreeTime and AddUnits into the CallRecord. Off-peak days are weekends or days with a
 * calendar appointment in the active profile's category, which IsHoliday finds using a one-date
 * cache and a search start index kept in static fields. TryLoad rebuilds the store from the file
 * through ReadPlanFields and ReadTimer, and LoadPrefixPlan reads one numbered plan file and fills
 * its missing parts from the first Prefix plan in the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;


namespace App
{
    #region Class: Charges Collection
    /// <summary>
    /// Manages a collection of related single charge info.
    /// </summary>
    internal partial class PlanStore
    {
        #region === Internal Constant Fields ===

        /// <summary>
        /// Highest file format the readers accept; a file whose first byte is larger is not read.
        /// Version 0 files have no enabled byte and no trailing flags, and they encode timer modes
        /// differently.
        /// </summary>
        public const byte FormatVersion = 1;                                // file structure version
        public const string ChargesFolder = "charges\\";                    // data dir relative to executable

        private const string CallPlansFile = "call_plans.dat";              // internal call plans
        private const string PrefixPlansFile = "prefix_plans%%.dat";        // prefix call plans

        #endregion

        #region === Public Fields ===

        /// <summary>
        /// Second byte of the plans file as read by TryLoad; a new store starts with 1.
        /// </summary>
        public byte             Version;
        /// <summary>
        /// The Basic plan; its parts supply the free-time timers that ResolveRates walks when a
        /// timer's mode is not None.
        /// </summary>
        public Job              CurrentPlan;
        /// <summary>
        /// Kept in file order, and ChargeCall takes the first plan that matches. A Basic plan
        /// matches any call, so plans listed after the first Basic plan are never reached.
        /// </summary>
        public List<Job>        Plans;
        public List<string>     Entries;

        #endregion

        #region === Private Fields ===

        /// <summary>
        /// Date and result of the last IsHoliday lookup, reused when useCache is set and the same
        /// date is asked again; ResetSyncState clears them.
        /// </summary>
        private static bool     cachedResult;
        private static DateTime cachedDate;
        /// <summary>
        /// Appointment index where the last IsHoliday search stopped, used as the first probe of
        /// the next search; a value past the end is clamped to the last index before use.
        /// </summary>
        private static int      lastIndex;

        #endregion

        #region === Constructors ===

        static PlanStore()
        {
            ReleaseCache();
            cachedResult = false;
            cachedDate = default(DateTime);
            lastIndex = 16777215;
        }

        /// <summary>
        /// A new store holds exactly one Basic plan, which is also CurrentPlan; TryLoad relies on
        /// this when it falls back to Plans[0].
        /// </summary>
        public PlanStore()
        {
            ReleaseCache();
            AttachInstance(this);
            Version = 1;
            Plans = new List<Job>();
            Entries = new List<string>();

            Job basePlan = new Job(JobKind.Basic);
            CurrentPlan = basePlan;
            Plans.Add(basePlan);
        }

        #endregion

        #region === Private Static Methods ===

        /// <summary>
        /// Returns how much of the segment from callStart to callEnd falls inside the period. Each
        /// distance is measured from callStart and rounded up to step seconds, so the result lines
        /// up with billing units. When periodStart &gt; periodEnd the period wraps past midnight,
        /// and limit becomes periodEnd plus 24 hours. Example with step 60, period 22:00–06:00 and
        /// a call from 21:30 to 23:00: the third case gives 90 min − 30 min = 60 min.
        /// </summary>
        private static TimeSpan CountPeriodOverlap(ref TimeSpan periodStart, ref TimeSpan periodEnd, ref TimeSpan callStart, ref TimeSpan callEnd, ushort step)
        {
            bool wraps = false;
            TimeSpan limit = periodEnd;

            if (periodStart > periodEnd)
            {
                wraps = true;
                limit = periodEnd.Add(new TimeSpan(24, 0, 0));
            }

            TimeSpan result = default(TimeSpan);

            // A wrapped period also covers the early morning. A segment that starts before
            // periodEnd gets the morning piece, plus the evening piece from periodStart when the
            // segment reaches it.
            if (wraps && callStart < periodEnd)
            {
                if (periodStart <= callEnd)
                {
                    result = RoundUp(callEnd - callStart, step);
                    result = result - RoundUp(periodStart - callStart, step);
                    result = result + RoundUp(periodEnd - callStart, step);
                }
                else if (callEnd <= periodEnd)
                {
                    result = RoundUp(callEnd - callStart, step);
                }
                else
                {
                    result = RoundUp(periodEnd - callStart, step);
                }

                return result;
            }

            // The segment starts inside the period, so it counts up to its own end or the period
            // limit, whichever comes first.
            if (periodStart <= callStart && callStart < limit)
            {
                if (callEnd < limit)
                    result = RoundUp(callEnd - callStart, step);
                else
                    result = RoundUp(limit - callStart, step);

                return result;
            }

            // The segment starts before the period and ends inside it, so only periodStart to
            // callEnd counts.
            if (periodStart < callEnd && callEnd <= limit)
            {
                result = RoundUp(callEnd - callStart, step);
                result = result - RoundUp(periodStart - callStart, step);
                return result;
            }

            // The segment covers the whole period, so the result is periodStart to limit.
            if (callStart <= periodStart && limit <= callEnd)
            {
                result = RoundUp(limit - callStart, step);
                result = result - RoundUp(periodStart - callStart, step);
            }

            return result;
        }

        /// <summary>
        /// Returns false when the plan has no off-peak part. Saturdays and Sundays are off-peak,
        /// and other days count only when the part's Callback is On and IsHoliday finds a matching
        /// appointment.
        /// </summary>
        private static bool IsOffPeakDay(object task, DateTime day, bool useCache)
        {
            if (task == null)
                return false;

            if (day.DayOfWeek == DayOfWeek.Sunday || day.DayOfWeek == DayOfWeek.Saturday)
                return true;

            if (((ReadyTask)task).Callback != Toggle.On)
                return false;

            return IsHoliday(day, useCache);
        }

        /// <summary>
        /// Adds rate times the number of started step units to Charge, counting whole seconds only;
        /// anything under one second adds nothing. Example: 61 seconds with step 30 is 2 full units
        /// plus a remainder, so 3 units are billed.
        /// </summary>
        private static void AddUnits(object charge, ref TimeSpan duration, double rate, ushort step)
        {
            int units;

            if (duration.TotalSeconds < 1d)
                return;

            units = (int)duration.TotalSeconds / step; // floored units amount

            if ((int)duration.TotalSeconds % step > 0)
                units++;

            ((CallRecord)charge).Charge = ((CallRecord)charge).Charge + rate * units;
        }

        /// <summary>
        /// Follows a chain of timers through CurrentPlan. Night selects the night part and
        /// WeekendSlots, Evening the off-peak part and OffPeakSlots, and Day the day part and
        /// PeakSlots. The loop then continues with that part's timer mode and stops at the first
        /// timer whose mode is None. An unknown mode sets task to null so the caller gives up. A
        /// None mode on entry leaves task and spans as passed.
        /// </summary>
        private static void ResolveRates(TimerMode mode, ref TaskBase task, ref TimeSpan[] spans, object charge, object store)
        {
            while (true)
            {
                switch (mode)
                {
                    case TimerMode.Night:
                        {
                            task = ((PlanStore)store).CurrentPlan.NightPart;
                            spans = ((CallRecord)charge).WeekendSlots;
                            break;
                        }

                    case TimerMode.Evening:
                        {
                            task = ((PlanStore)store).CurrentPlan.OffPeakPart;
                            spans = ((CallRecord)charge).OffPeakSlots;
                            break;
                        }

                    case TimerMode.None:
                        break;

                    case TimerMode.Day:
                        {
                            task = ((PlanStore)store).CurrentPlan.DayPart;
                            spans = ((CallRecord)charge).PeakSlots;
                            break;
                        }

                    default:
                        {
                            task = null;
                            return;
                        }
                }

                // Moves on to the timer of the part just selected.
                mode = task.ActiveTimer.Mode;

                if (mode == TimerMode.None)
                    return;
            }
        }

        /// <summary>
        /// Bills a part's time against the free time of its timer first. A timer whose mode is None
        /// has its own free time; any other mode uses the free time of the current plan's part that
        /// ResolveRates reaches, counted in that part's spans. spans[(int)owner.Kind] is the free
        /// time used in the charge's period. The covered time is billed at price per started step
        /// and taken out of length, the rest is left to the caller, and the whole length goes into
        /// the duration. With no free time left nothing changes and false is returned.
        /// </summary>
        private static bool BillFreeTime(object charge, ref TimeSpan[] spans, object store, Job plan, ref TimeSpan length, TaskBase baseTask, Timer2 timer, double price)
        {
            Job owner = plan;

            if (timer.Mode != TimerMode.None)
            {
                ResolveRates(timer.Mode, ref baseTask, ref spans, charge, store);

                if (baseTask == null)
                    return false;

                // From here the free time belongs to the current plan, so the slot index switches
                // to that plan's kind.
                owner = ((PlanStore)store).CurrentPlan;
                timer = baseTask.ActiveTimer;
            }

            // Without a slot array, no used free time can be tracked, so nothing is billed here.
            if (spans == null)
                return false;

            // Free time left is the timer allowance minus what this kind already used. Example: a
            // 10-minute allowance with 7 minutes used and a 5-minute length covers 3 minutes and
            // returns 2 minutes in length.
            TimeSpan covered = timer.Duration - spans[(int)owner.Kind];

            if (covered.TotalSeconds < 1d)
                return false;

            if (covered > length)
                covered = length;

            spans[(int)owner.Kind] = spans[(int)owner.Kind] + covered;
            // The covered time is billed with the matched plan's step, even when the allowance
            // came from the current plan.
            AddUnits(charge, ref covered, price, plan.BillingStep);
            ((CallRecord)charge).Duration = ((CallRecord)charge).Duration + length;
            length = length - covered;
            return true;
        }

        /// <summary>
        /// Rounds span up to a whole multiple of step seconds; exact multiples, judged on whole
        /// seconds, come back unchanged. Example: 125 s with step 60 gives 3 units, so 180 s.
        /// </summary>
        private static TimeSpan RoundUp(TimeSpan span, ushort step)
        {
            int units;

            if ((int)span.TotalSeconds % step > 0)
            {
                units = (int)span.TotalSeconds / step + 1;
                span = new TimeSpan(0, 0, units * step);
            }

            return span;
        }

        #endregion

        #region === Public Static Methods ===

        /// <summary>
        /// Determines credit unit measurement for the specified call properties.
        /// </summary>
        public static void ChargeCall(object charge, object store, object entry, bool useCache, object alert)
        {
            // Nothing is billed unless the application is running. Calls shorter than one second
            // are also skipped, though ModifiedAt is still updated for them.
            if (!ContactSettings.IsRunning)
                return;

            CallRecord cost = (CallRecord)charge;
            PlanStore plans = (PlanStore)store;
            RecentEntry recent = (RecentEntry)entry;

            cost.ModifiedAt = recent.LastUsed;

            // The code treats LastUsed as the call start and Added as its end, and it takes their
            // difference in UTC.
            DateTime startUtc = recent.LastUsed.ToUniversalTime();
            DateTime endUtc = recent.Added.ToUniversalTime();
            TimeSpan duration = endUtc.Subtract(startUtc);

            if (duration.TotalSeconds < 1d)
                return;

            // find the first plan that applies to this call
            Job plan = null;
            bool found = false;

            // The loop stops at the first match and leaves plan set to it. With no match, found
            // stays false and the call is not billed.
            for (int index = 0; index < plans.Plans.Count && !found; index++)
            {
                plan = plans.Plans[index];

                switch (plan.Kind)
                {
                    case JobKind.Basic:
                        found = true;
                        break;

                    case JobKind.Pinned:
                        // A pinned entry takes this plan. When an alert is present, a roaming plan
                        // found from its message replaces this plan.
                        if (!recent.IsPinned())
                            break;

                        found = true;

                        if (alert != null)
                        {
                            Job match = (Job)RoamPlanCatalog.FindPlan(store, Indexer.RoamPlans, ((Alert)alert).Message);

                            if (match != null)
                                plan = match;
                        }
                        break;

                    case JobKind.Listed:
                    case JobKind.ListedAlt:
                        // Label holds comma-separated prefixes. The call matches when its
                        // normalized location starts with any non-empty prefix, compared over the
                        // prefix length.
                        if (plan.Label == null || plan.Label.Length <= 0)
                            break;

                        string location = RecentEntry.NormalizePath(recent.Location);
                        string[] prefixes = plan.Label.Split(',');

                        for (int i = 0; i < prefixes.Length; i++)
                        {
                            string prefix = prefixes[i];

                            if (prefix.Length > 0 && location.Length >= prefix.Length &&
                                string.Compare(location, 0, prefix, 0, prefix.Length) == 0)
                            {
                                found = true;
                                break;
                            }
                        }
                        break;

                    case JobKind.Prefix:
                        // Retries serves as an index into Indexer.Ranges, and the plan file number
                        // is that range's Index plus one. A missing file, an unreadable file or a
                        // disabled plan leaves found false, and the search goes on.
                        if (alert == null || ((Alert)alert).Retries <= 0)
                            break;

                        if (Indexer.Ranges.Count <= ((Alert)alert).Retries)
                            break;

                        plan = LoadPrefixPlan(store, Indexer.Ranges[(int)((Alert)alert).Retries].Index + 1);
                        found = plan != null;
                        break;

                    default:
                        // Any other kind matches when its byte value equals the entry's Origin.
                        found = (byte)plan.Kind == (byte)recent.Origin;
                        break;
                }
            }

            if (!found)
                return;

            // split the call into parts per day
            int days = (int)(duration.TotalHours + recent.LastUsed.TimeOfDay.TotalHours) / 24;
            // days counts the midnights crossed. Example: a 2-hour call starting at 23:00 gives (2
            // + 23) / 24 = 1, so two segments, 23:00–24:00 and 00:00–01:00.
            TimeSpan segmentStart = recent.LastUsed.TimeOfDay;
            TimeSpan segmentEnd = new TimeSpan(24, 0, 0);

            for (int day = 0; day <= days; day++)
            {
                TimeSpan length, nightLength;
                TimeSpan[] spans;
                TaskBase rateTask, baseTask;

                if (day > 0)
                    segmentStart = segmentEnd.Add(new TimeSpan(-24, 0, 0));

                if (day < days)
                {
                    length = segmentEnd - segmentStart;

                    // plan.BillingStep is in seconds. A day part that does not end
                    // on a step boundary is stretched to the next boundary past midnight, and the
                    // next part then starts where this one ended, minus 24 hours.
                    if ((int)length.TotalSeconds % plan.BillingStep > 0)
                    {
                        // billing step runs past midnight: move the end of this part
                        int billed = ((int)length.TotalSeconds / plan.BillingStep + 1) * plan.BillingStep;
                        length = segmentStart.Add(new TimeSpan(0, 0, billed));

                        // When the stretched end already reaches the call's end time on the next
                        // day, the last segment would be empty, so the counter skips it.
                        if (day + 1 >= days && length >= recent.Added.TimeOfDay.Add(new TimeSpan(24, 0, 0)))
                            day++;

                        segmentEnd = length;
                        length = length - segmentStart;
                    }
                }
                else
                {
                    // The last segment ends at the call's end time of day and is rounded up to the
                    // billing step.
                    segmentEnd = recent.LastUsed.Add(duration).TimeOfDay;
                    length = RoundUp(segmentEnd - segmentStart, plan.BillingStep);
                }

                // An off-peak day bills the whole segment at the off-peak part with no night
                // split. Other days use the day part, minus the night window when the plan defines
                // one.
                if (IsOffPeakDay(plan.OffPeakPart, recent.LastUsed.AddDays(day), useCache))
                {
                    rateTask = plan.OffPeakPart;
                    spans = cost.OffPeakSlots;
                    baseTask = plans.CurrentPlan.OffPeakPart;
                    nightLength = default(TimeSpan);
                }
                else
                {
                    rateTask = plan.DayPart;
                    spans = cost.PeakSlots;
                    baseTask = plans.CurrentPlan.DayPart;

                    // Interval and Elapsed act as the night window's start and end; equal values
                    // mean an empty window.
                    if (plan.NightPart == null || plan.NightPart.Interval == plan.NightPart.Elapsed)
                    {
                        nightLength = default(TimeSpan);
                    }
                    else
                    {
                        nightLength = CountPeriodOverlap(ref plan.NightPart.Interval, ref plan.NightPart.Elapsed, ref segmentStart, ref segmentEnd, plan.BillingStep);
                        length = length - nightLength;
                    }
                }

                // Free time is used first; BillFreeTime shortens length to the uncovered
                // remainder, and that remainder is billed at the part's own rate.
                if (length.TotalSeconds >= 1d)
                {
                    bool counted = false;

                    // Outgoing calls use the OutgoingRate of the part and of its timer, other calls
                    // the Rate of both.
                    if (recent.Kind == EntryKind.Outgoing)
                    {
                        if (rateTask.ActiveTimer != null)
                            counted = BillFreeTime(charge, ref spans, store, plan, ref length, baseTask, rateTask.ActiveTimer, rateTask.ActiveTimer.OutgoingRate);

                        if (rateTask.OutgoingRate > 0d)
                        {
                            AddUnits(charge, ref length, rateTask.OutgoingRate, plan.BillingStep);

                            // When BillFreeTime returned true it already added the full length to
                            // Duration, so Duration is only added here otherwise.
                            if (!counted)
                                cost.Duration = cost.Duration + length;
                        }
                    }
                    else
                    {
                        if (rateTask.ActiveTimer != null)
                            counted = BillFreeTime(charge, ref spans, store, plan, ref length, baseTask, rateTask.ActiveTimer, rateTask.ActiveTimer.Rate);

                        if (rateTask.Rate > 0d)
                        {
                            AddUnits(charge, ref length, rateTask.Rate, plan.BillingStep);

                            if (!counted)
                                cost.Duration = cost.Duration + length;
                        }
                    }
                }

                if (nightLength.TotalSeconds >= 1d)
                {
                    // Night time is billed the same way, but its free time is tracked in
                    // WeekendSlots and reaches the current plan's night part.
                    spans = cost.WeekendSlots;
                    bool nightCounted = false;

                    if (recent.Kind == EntryKind.Outgoing)
                    {
                        if (plan.NightPart.ActiveTimer != null)
                            nightCounted = BillFreeTime(charge, ref spans, store, plan, ref nightLength, plans.CurrentPlan.NightPart, plan.NightPart.ActiveTimer, plan.NightPart.ActiveTimer.OutgoingRate);

                        if (plan.NightPart.OutgoingRate > 0d)
                        {
                            AddUnits(charge, ref nightLength, plan.NightPart.OutgoingRate, plan.BillingStep);

                            if (!nightCounted)
                                cost.Duration = cost.Duration + nightLength;
                        }
                    }
                    else
                    {
                        if (plan.NightPart.ActiveTimer != null)
                            nightCounted = BillFreeTime(charge, ref spans, store, plan, ref nightLength, plans.CurrentPlan.NightPart, plan.NightPart.ActiveTimer, plan.NightPart.ActiveTimer.Rate);

                        if (plan.NightPart.Rate > 0d)
                        {
                            AddUnits(charge, ref nightLength, plan.NightPart.Rate, plan.BillingStep);

                            if (!nightCounted)
                                cost.Duration = cost.Duration + nightLength;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks calendar appointments of the given day for the active profile's category.
        /// </summary>
        private static bool IsHoliday(DateTime day, bool useCache)
        {
            // With no active profile name there is no category to match, so no day counts.
            if (PhoneStatusWindow.ActiveProfileName == null || PhoneStatusWindow.ActiveProfileName.Length <= 0)
                return false;

            // The cache holds one date. Each lookup stores its date and result, so repeated calls
            // for the same day skip the calendar.
            if (useCache && cachedDate == day.Date) // no changes?
                return cachedResult;

            cachedDate = day.Date;
            cachedResult = false;

            int index = 0;
            OutlookSession session = new OutlookSession();

            try
            {
                AppointmentCollection items = session.Appointments.Items;
                int count = items.Count;
                int last = count - 1;

                // An empty calendar clears the cached date so the next call searches again.
                if (last < 0)
                {
                    cachedDate = default(DateTime);
                    lastIndex = 0;
                    return false;
                }

                // The previous stop is the first probe; clamping keeps it valid when appointments
                // were removed.
                if (lastIndex > last)
                    lastIndex = last;

                index = lastIndex;

                // binary search for an appointment on that day
                int low = 0;
                int high = count;
                Appointment appointment;

                // Searches the range from low up to high, relying on the items being ordered by
                // Start. It stops on any appointment of that day, not necessarily the first.
                // Example: 8 items where item 7 is later than the day gives high 7 and the next
                // probe Middle(0, 7) = 3.
                while (true)
                {
                    appointment = (Appointment)items[index];

                    if (appointment.Start.Date == day.Date)
                        break;

                    if (appointment.Start < day)
                    {
                        low = index + 1;

                        if (low >= high)
                        {
                            lastIndex = index;
                            return false;
                        }

                        index = Middle(low, high);
                    }
                    else
                    {
                        // The item at low is already later than the day and all items before it
                        // are earlier, so the day has no appointment.
                        if (low == index)
                        {
                            lastIndex = index;
                            return false;
                        }

                        high = index;
                        index = Middle(low, high);
                    }
                }

                int found = index;

                // appointments of that day before the found one
                while (index >= 0)
                {
                    appointment = (Appointment)items[index];

                    // The found appointment is always checked; earlier ones are checked only while
                    // they start on the same date.
                    if (index != found && appointment.Start.Date != day.Date)
                        break;

                    if (appointment.Categories.Length > 0)
                    {
                        // Categories are split on commas without trimming, so the profile name
                        // must equal an entry exactly. A match is cached as true, and its index is
                        // kept for the next search.
                        string[] categories = appointment.Categories.Split(',');

                        for (int i = 0; i < categories.Length; i++)
                        {
                            if (categories[i] == PhoneStatusWindow.ActiveProfileName)
                            {
                                lastIndex = index;
                                cachedResult = true;
                                return cachedResult;
                            }
                        }
                    }

                    index--;
                }

                // appointments of that day after the found one
                index = found;

                while (true)
                {
                    index++;

                    // The forward scan ends at the end of the list or at the first appointment on
                    // another date.
                    if (index > last)
                        break;

                    appointment = (Appointment)items[index];

                    if (appointment.Start.Date != day.Date)
                        break;

                    if (appointment.Categories.Length <= 0)
                        continue;

                    string[] categories = appointment.Categories.Split(',');

                    for (int i = 0; i < categories.Length; i++)
                    {
                        if (categories[i] == PhoneStatusWindow.ActiveProfileName)
                        {
                            lastIndex = index;
                            cachedResult = true;
                            return cachedResult;
                        }
                    }
                }
            }
            finally
            {
                if (session != null)
                    ((IDisposable)session).Dispose();
            }

            // No match: the scan position is kept, possibly one past the end, and it is clamped on
            // the next call; cachedResult stays false for this date.
            lastIndex = index;
            return false;
        }

        /// <summary>
        /// Midpoint of low and high, rounded down; taking the half-width first keeps low + high
        /// from overflowing.
        /// </summary>
        private static int Middle(int low, int high)
        {
            int half = (high - low) / 2;
            return low + half;
        }

        /// <summary>
        /// Forces the next IsHoliday call to read the calendar; lastIndex is kept as the search
        /// start.
        /// </summary>
        public static void ResetSyncState()
        {
            cachedDate = new DateTime();
            cachedResult = false;
        }

        /// <summary>
        /// Loads the stored call plans.
        /// </summary>
        /// <returns>If loading succeeded.</returns>
        public static bool TryLoad(ref PlanStore store, bool showErrors)
        {
            // With this setting off, the store is emptied and set to null, and loading still
            // reports success, so callers receive a null store.
            if (ContactSettings.GetPrimaryFlag16384() == Toggle.Off)
            {
                ClearPlans(ref store);
                return true;
            }

            store = new PlanStore(); // clear first!

            string path = ContactSettings.AppDirectory + (string)AppStrings.Resources2.byz(30064);

            if (!File.Exists(path))
                return true; // No file, probably first run

            try
            {
                Job basePlan = null;
                BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));

                try
                {
                    byte fileVersion = reader.ReadByte(); // version indicator

                    // For a newer format nothing is read, no Basic plan is found, and the store is
                    // rebuilt below.
                    if (fileVersion <= FormatVersion)
                    {
                        store.Version = reader.ReadByte();
                        // The default Basic plan is dropped only when the file lists plans.
                        // Disabled plans are still read in full, which keeps the stream aligned,
                        // and then skipped.
                        int count = reader.ReadUInt16();

                        if (count > 0)
                            store.Plans.Clear();

                        for (int i = 0; i < count; i++)
                        {
                            Job plan = new Job(JobKind.Basic);

                            if (!ReadPlanFields(reader, plan, fileVersion))
                                continue;

                            store.Plans.Add(plan);

                            // If several Basic plans are stored, the last one read becomes
                            // CurrentPlan.
                            if (plan.Kind == JobKind.Basic)
                                basePlan = plan;
                        }
                    }

                    reader.Close();
                }
                finally
                {
                    if (reader != null)
                        ((IDisposable)reader).Dispose();
                }

                if (basePlan == null) // no normal rules present: start with a clean list
                {
                    store = new PlanStore();
                    basePlan = store.Plans[0];
                }

                store.CurrentPlan = basePlan;
            }
            catch
            {
                store = new PlanStore(); // New clean base rule-set list

                // Any exception while opening or reading, such as a truncated file, ends here with
                // a fresh default store; the message box appears only when showErrors is set.
                if (showErrors)
                    MessageBox.Show(SettingsLoader.ReadErrorText, SettingsLoader.we);

                return false; // inconsistent data
            }

            return true;
        }

        /// <summary>
        /// Reads the fields of a single call plan.
        /// </summary>
        /// <returns>false if the plan is disabled, true otherwise.</returns>
        public static bool ReadPlanFields(object reader, object plan, int version)
        {
            BinaryReader input = (BinaryReader)reader;
            Job job = (Job)plan;

            // Field order: kind, enabled byte (version 1 and later), label for Listed kinds,
            // billing step, day part, optional night part, optional off-peak part, then two flags
            // (version 1 and later).
            job.Kind = (JobKind)input.ReadByte();

            Toggle enabled = Toggle.On;

            if (version > 0)
                enabled = (Toggle)input.ReadByte();

            TimerMode dayMode = TimerMode.Day;
            TimerMode nightMode = TimerMode.Night;
            TimerMode eveningMode = TimerMode.Evening;

            // The modes chosen here matter only for version 0 files; a Basic plan maps all three
            // parts to Day.
            switch (job.Kind)
            {
                case JobKind.Basic:
                    nightMode = TimerMode.Day;
                    eveningMode = TimerMode.Day;
                    break;

                case JobKind.Listed:
                case JobKind.ListedAlt:
                    job.Label = RecentEntry.NormalizePath(input.ReadString());
                    break;
            }

            job.BillingStep = input.ReadUInt16();

            ReadTimer(input, job.DayPart, dayMode, version);

            if (input.ReadBoolean())
            {
                // Both values are stored as ticks and used as the night window's start and end
                // times of day.
                job.NightPart = new DelayedTask();
                job.NightPart.Interval = new TimeSpan(input.ReadInt64());
                job.NightPart.Elapsed = new TimeSpan(input.ReadInt64());
                ReadTimer(input, job.NightPart, nightMode, version);
            }

            if (input.ReadBoolean())
            {
                job.OffPeakPart = new ReadyTask();
                job.OffPeakPart.Callback = (Toggle)input.ReadByte();
                ReadTimer(input, job.OffPeakPart, eveningMode, version);
            }

            if (version > 0)
            {
                // These flags are read only to advance the stream; their values are not kept.
                input.ReadBoolean();
                input.ReadBoolean();
            }

            return enabled != Toggle.Off;
        }

        /// <summary>
        /// Reads the rates and timer of a plan part.
        /// </summary>
        private static void ReadTimer(object reader, object target, TimerMode mode, int version)
        {
            BinaryReader input = (BinaryReader)reader;
            TaskBase task = (TaskBase)target;

            task.OutgoingRate = input.ReadDouble();
            task.Rate = input.ReadDouble();

            // A false flag means the part has no timer, and nothing more is read for it.
            if (!input.ReadBoolean())
                return;

            task.ActiveTimer = new Timer2();

            byte storedMode = input.ReadByte();

            // Version 1 stores the mode itself, while version 0 stores only whether a mode is set
            // and takes the part's default.
            if (version >= 1)
                task.ActiveTimer.Mode = (TimerMode)storedMode;
            else if (storedMode != 0)
                task.ActiveTimer.Mode = mode;
            else
                task.ActiveTimer.Mode = TimerMode.None;

            task.ActiveTimer.Duration = new TimeSpan(input.ReadInt64());
            task.ActiveTimer.OutgoingRate = input.ReadDouble();
            task.ActiveTimer.Rate = input.ReadDouble();
        }

        /// <summary>
        /// Empties the list and sets the caller's reference to null; a null store is left as is.
        /// </summary>
        public static void ClearPlans(ref PlanStore store)
        {
            if (store == null)
                return;

            if (store.Plans != null)
                store.Plans.Clear();

            store = null;
        }

        /// <summary>
        /// Reads one numbered plan from its own file, whose name is built from resource strings
        /// with one substring replaced by the number. It returns null when the setting is off, the
        /// number is below 1, the file is missing or has a newer format, or the plan is disabled.
        /// </summary>
        private static Job LoadPrefixPlan(object store, int number)
        {
            if (ContactSettings.GetPrimaryFlag16384() == Toggle.Off)
                return null;

            if (number <= 0)
                return null;

            string path = ContactSettings.AppDirectory + (string)AppStrings.Resources2.byz(30112)
                + ((string)AppStrings.Resources2.byz(30132)).Replace((string)AppStrings.Resources2.byz(30172), number.ToString());

            if (!File.Exists(path))
                return null;

            Job plan = null;

            try
            {
                BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open));

                try
                {
                    byte fileVersion = reader.ReadByte();

                    if (fileVersion <= FormatVersion)
                    {
                        plan = new Job(JobKind.Prefix);

                        if (!ReadPlanFields(reader, plan, fileVersion))
                            plan = null;
                    }

                    reader.Close();
                }
                finally
                {
                    if (reader != null)
                        ((IDisposable)reader).Dispose();
                }

                // Parts left null by the file are taken from the first Prefix plan in the store.
                if (plan != null)
                {
                    Job template = FindFirstPlanOfKind(store, JobKind.Prefix);

                    if (template != null)
                    {
                        MergePart<TaskBase>(ref plan.DayPart, template.DayPart, false, true);
                        MergePart<DelayedTask>(ref plan.NightPart, template.NightPart, false, true);
                        MergePart<ReadyTask>(ref plan.OffPeakPart, template.OffPeakPart, false, true);
                    }
                }
            }
            catch
            {
                // Read failures show the message box and return null, so ChargeCall treats this
                // plan as not matching.
                MessageBox.Show(SettingsLoader.ReadErrorText, SettingsLoader.we);
                return null;
            }

            return plan;
        }

        /// <summary>
        /// Searches Plans in list order and returns null when no plan has the kind.
        /// </summary>
        public static Job FindFirstPlanOfKind(object store, JobKind kind)
        {
            Job found = null;

            foreach (Job plan in ((PlanStore)store).Plans)
                if (plan.Kind == kind)
                {
                    found = plan;
                    break;
                }

            return found;
        }

        internal static void ReleaseCache()
        {
            CacheHost.CacheManager.cab();
        }

        private static void AttachInstance(PlanStore store)
        {
        }

        // A part is replaced by the source part when replace is set, or filled from it when
        // fillMissing is set and the part is missing.
        internal static void MergePart<T>(ref T target, T source, bool replace, bool fillMissing)
        {
            // With both flags false the target is unchanged, and fillMissing alone never
            // overwrites a part that is already set.
            if (replace || (fillMissing && target == null))
                target = source;
        }
        #endregion
    }
    #endregion
}
