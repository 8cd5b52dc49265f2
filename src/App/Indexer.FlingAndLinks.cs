/*
 * Keeps a scrolling list moving and tidies the records linked to its entries. RunStateMachine
 * moves the list on each step of a fling, slowing it after a set number of steps until it stops at
 * a bound. UpdateProgress runs that step first and then, in Settling mode, eases the index toward
 * a bound. FlushPending keeps sliding windows of start and end samples that ComputeAverage and
 * ComputeRecentAverage turn into a mean step per sample. The remaining methods refresh date labels
 * on recent items and keep the stored Position and UseCount of recent entries in line with Clauses
 * as records are moved, removed or reindexed.
 */
namespace App
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text;

    internal partial class Indexer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunStateMachine()
        {
            int index = ReadIndex();
            int span = GetSpan();
            int limit = GetLimit();
            Mode mode = GetMode();
            switch (mode)
            {
                case Mode.Backward:
                case Mode.Forward:
                case Mode.FlingBackward:
                case Mode.FlingForward:
                    break;

                default:
                    return;
            }
            if (Ratio == 0f)
            {
                SetMode(Mode.Idle);
                return;
            }
            // The first maxAttempts calls move by the full Ratio; only later calls apply the decay
            // below.
            if (++ResetCount > maxAttempts)
            {
                offset = AbsoluteRatio(Ratio);
                if (offset <= 12f)
                {
                    // Once the speed is at most 12, the decay factor grows a little on each call
                    // but is capped at 1 - 20*step. For example, elapsed 10 and idleTimeoutTicks
                    // 100 give step 0.0001, so PendingRatio is multiplied by 1.0001 and capped at
                    // 0.998.
                    float step = 0.001f * elapsed / idleTimeoutTicks;
                    PendingRatio *= 1f + step;
                    step = 1f - step * 20f;
                    if (PendingRatio > step)
                    {
                        PendingRatio = step;
                    }
                }
                Ratio *= PendingRatio;
                // Without this cut-off, repeated multiplication would keep Ratio a tiny nonzero
                // fraction and the fling would never end.
                if (AbsoluteRatio(Ratio) < 1f)
                {
                    Ratio = 0f;
                }
            }
            // The cast truncates toward zero, so a Ratio of 0.9 gives a move of 0 and the fling
            // stops below.
            offset = (int) Ratio;
            // Only the plain Forward and Backward modes are clamped here. With index 90, span 100
            // and Ratio 15, the move is cut to 10, which lands on span and ends the fling.
            if ((GetMode() == Mode.Forward) && ((index + offset) > span))
            {
                offset = span - index;
            }
            else if ((GetMode() == Mode.Backward) && ((index + offset) < limit))
            {
                offset = limit - index;
            }
            ScrollBy((int) offset);
            if ((offset == 0f) || ((index + offset) == span) || ((index + offset) == limit))
            {
                Ratio = 0f;
                ResetCount = 0;
                SetMode(Mode.Idle);
                ResetRatio();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FlushPending()
        {
            StartIndices.Add(RunStart);
            if (ItemCount(StartIndices) > divisor)
            {
                RemoveItemAt(StartIndices, 0);
            }
            EndIndices.Add(RunEnd);
            if (ItemCount(EndIndices) > divisor)
            {
                RemoveItemAt(EndIndices, 0);
            }
            // ApplyPending runs only when CheckPending agrees and at least one average is past its
            // threshold.
            if (CheckPending() && ((ComputeAverage() != 0) || (ComputeRecentAverage() != 0)))
            {
                ApplyPending();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateProgress()
        {
            RunStateMachine();
            int index = ReadIndex();
            int bound = GetFlag();
            if (GetMode() != Mode.Settling)
            {
                return;
            }
            if (index > bound)
            {
                if (CurrentKind() != Kind.Recent)
                {
                    // elapsed is a divisor here, so it must be nonzero. The non-Recent formula has
                    // a denominator 100 times larger than the Recent one, so for the same read
                    // value it moves 100 times less.
                    Ratio = -1 * (ReadRemaining() * 100) / (100L * (idleTimeoutTicks * 100L) / elapsed);
                }
                else
                {
                    Ratio = -1 * (ReadProgress() * 100) / (idleTimeoutTicks * 100L / elapsed);
                }
                // Keeps the backward move from passing bound, so a move of -8 from index 105 with
                // bound 100 becomes -5.
                if ((index + Ratio) < bound)
                {
                    Ratio = bound - index;
                }
            }
            else if (index >= GetOffset())
            {
                Ratio = 0f;
                SetMode(Mode.Idle);
            }
            else
            {
                if (CurrentKind() != Kind.Recent)
                {
                    Ratio = ReadRemaining() * 100 / (100L * (idleTimeoutTicks * 100L) / elapsed);
                }
                else
                {
                    Ratio = ReadProgress() * 100 / (idleTimeoutTicks * 100L / elapsed);
                }
                // Keeps the forward move from going past GetOffset().
                if ((index + Ratio) > GetOffset())
                {
                    Ratio = GetOffset() - index;
                }
            }
            if (Ratio != 0f)
            {
                ScrollBy((int) Ratio);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ComputeAverage()
        {
            switch (CurrentSlot)
            {
                case Kind.Home:
                case Kind.Contacts:
                case Kind.Recent:
                case Kind.Favorites:
                case Kind.Groups:
                case Kind.History:
                    break;

                default:
                    return 0;
            }
            int previous = 0;
            if (ItemCount(StartIndices) > 0)
            {
                previous = StartIndices[0];
            }
            int total = 0;
            for (int i = 1; i < ItemCount(StartIndices); i++)
            {
                int current = StartIndices[i];
                total += current - previous;
                previous = current;
            }
            // A net change within threshold counts as no movement.
            if (AbsoluteTotal(total) <= threshold)
            {
                return 0;
            }
            return (total / divisor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ComputeRecentAverage()
        {
            switch (CurrentSlot)
            {
                case Kind.Home:
                case Kind.Contacts:
                case Kind.Recent:
                case Kind.Favorites:
                case Kind.Groups:
                case Kind.History:
                    break;

                default:
                    return 0;
            }
            int previous = 0;
            if (ItemCount(EndIndices) > 0)
            {
                previous = EndIndices[0];
            }
            int total = 0;
            for (int i = 1; i < ItemCount(EndIndices); i++)
            {
                int current = EndIndices[i];
                total += current - previous;
                previous = current;
            }
            // Integer arithmetic runs left to right, so multiplying first keeps precision. For
            // example, total 40, elapsed 10 and idleTimeoutTicks 20 give 1200/20/2 = 30. Large
            // totals can overflow int.
            total = total * ((int) elapsed) * 3 / ((int) idleTimeoutTicks) / 2;
            if (AbsoluteTotal(total) <= recentThreshold)
            {
                return 0;
            }
            return (total / divisor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshRecent(bool includeSlots, bool all)
        {
            DateTime today = CurrentDate();
            DateTime now = CurrentDate();
            DateTime yesterday = now.Subtract(new TimeSpan(1, 0, 0, 0));
            this.ApplyDateStatus<TextItem, RecentEntry>(Gaps, HistoryEntries, ref today, ref yesterday, all);
            if (includeSlots)
            {
                this.ApplyDateStatus<TextItem, RecentEntry>(Slots, Records, ref today, ref yesterday, all);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyDateStatus<T, U>(List<T> list, List<U> RecentList, ref DateTime today, ref DateTime yesterday, bool all) where T: TextItem where U: RecentEntry
        {
            RecentEntry entry;
            DateTime date;
            bool isRecent = true;
            foreach (T item in list)
            {
                if (item.Owner == EntryKind.Recent)
                {
                    entry = RecentList[item.Index];
                    // .Date drops the time of day, so any use on the same calendar day matches.
                    date = entry.LastUsed.Date;
                    item.Text = DescribeDateChange(ref date, ref today, ref yesterday, ref isRecent);
                    if (!all && !isRecent)
                    {
                        break;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string FormatDate(ref DateTime date)
        {
            return date.ToString(SettingsLoader.DateFormat);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string BuildDateRange(ref DateTime from, ref DateTime to)
        {
            StringBuilder text = new StringBuilder();
            AppendText(text, FormatDate(ref from));
            if (((int) ContactSettings.TimeFormatSetting != 0) && !from.Equals(to))
            {
                // Which connector string is used depends on whether DateFormat contains any of the
                // three resource strings.
                if ((FindText(SettingsLoader.DateFormat, AppStrings.Resources2.GetString(24390)) >= 0)
                    || (FindText(SettingsLoader.DateFormat, AppStrings.Resources2.GetString(24400)) >= 0)
                    || (FindText(SettingsLoader.DateFormat, AppStrings.Resources2.GetString(24410)) >= 0))
                {
                    AppendText(text, AppStrings.Resources2.GetString(24418));
                }
                else
                {
                    AppendText(text, AppStrings.Resources2.GetString(24424));
                }
                AppendText(text, AppStrings.Resources2.GetString(24430));
                AppendText(text, FormatDate(ref to));
                AppendText(text, AppStrings.Resources2.GetString(24436));
            }
            return text.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string DescribeDateChange(ref DateTime date, ref DateTime today, ref DateTime yesterday, ref bool isRecent)
        {
            string text = FormatDate(ref date);
            string separator = AppStrings.Resources2.GetString(24442);
            isRecent = false;
            if (MatchesDay(date, today))
            {
                isRecent = true;
                text = (string) ConcatText(text, JoinParts(separator, AppStrings.Resources2.GetString(24456), SettingsLoader.TodayLabel));
            }
            else if (MatchesDay(date, yesterday))
            {
                isRecent = true;
                text = (string) ConcatText(text, JoinParts(separator, AppStrings.Resources2.GetString(24464), SettingsLoader.YesterdayLabel));
            }
            return text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int IndexOfLink(int revision)
        {
            for (int i = 0; i < CountSpans(Lookups); i++)
            {
                RankedItem item = Lookups[i];
                if ((item.Owner != EntryKind.Recent) && (Clauses[item.Index].Revision == revision))
                {
                    return i;
                }
            }
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int IndexOfRecord(int revision)
        {
            for (int i = 0; i < CountOf(Clauses); i++)
            {
                if (Clauses[i].Revision == revision)
                {
                    return i;
                }
            }
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RemapEntries(List<RecentEntry> EntryList, int newPosition, int oldPosition, bool verify, bool lookup)
        {
            bool flag = false;
            Hashtable hashtable = new Hashtable(20);
            string key;
            RecentEntry match;
            int useCount;
            int category;
            StringBuilder nameBuffer;
            string foundName;
            foreach (RecentEntry entry in EntryList)
            {
                // A broken entry is skipped but still reported through flag.
                if (entry.IsBroken)
                {
                    flag = true;
                }
                else if (oldPosition == entry.Position)
                {
                    if (verify)
                    {
                        if (lookup && (entry.DisplayName != null) && (entry.DisplayName.Length > 0))
                        {
                            key = RecentEntry.NormalizePath(entry.DisplayName);
                            if (hashtable.Contains(key))
                            {
                                // Copies the outcome already worked out for an earlier entry with
                                // the same name, including its broken state. flag was already set
                                // if that entry was broken.
                                match = (RecentEntry) hashtable[key];
                                entry.Position = match.Position;
                                entry.UseCount = match.UseCount;
                                entry.Origin = match.Origin;
                                entry.Label = match.Label;
                                entry.IsBroken = match.IsBroken;
                            }
                            else
                            {
                                // The lookup is given a capacity of 0x7f for a 0x80 buffer. A
                                // nonzero return or a different returned name marks the entry
                                // broken.
                                nameBuffer = new StringBuilder(0x80);
                                if (PhoneStatusWindow.IContact_Find(PhoneStatusWindow.OutlookAppHandle, out useCount, key, out category, nameBuffer, 0x7f) == 0)
                                {
                                    foundName = RecentEntry.NormalizePath(nameBuffer.ToString());
                                    if (foundName == key)
                                    {
                                        // The same use count means the entry follows the move.
                                        // Otherwise it is re-pointed at the clause with the
                                        // returned revision, which is -1 if no clause has it.
                                        if (entry.UseCount == useCount)
                                        {
                                            entry.Position = newPosition;
                                        }
                                        else
                                        {
                                            entry.Position = IndexOfRecord(useCount);
                                            entry.UseCount = useCount;
                                        }
                                        // Out-of-range categories fall back to Unknown, which gets
                                        // an empty label.
                                        entry.Origin = category >= 0 && category < SettingsLoader.Items.Length ? (RecentEntry.Category) (byte) category : RecentEntry.Category.Unknown;
                                        entry.Label = entry.Origin == RecentEntry.Category.Unknown ? "" : SettingsLoader.Items[(byte) entry.Origin];
                                        entry.IsBroken = false;
                                    }
                                    else
                                    {
                                        flag = true;
                                        entry.IsBroken = true;
                                    }
                                    hashtable.Add(key, entry);
                                }
                                else
                                {
                                    flag = true;
                                    entry.IsBroken = true;
                                    hashtable.Add(key, entry);
                                }
                            }
                        }
                        else
                        {
                            flag = true;
                            entry.IsBroken = true;
                        }
                    }
                    else
                    {
                        entry.Position = newPosition;
                    }
                }
                else if (oldPosition <= newPosition)
                {
                    if ((oldPosition < entry.Position) && (entry.Position <= newPosition))
                    {
                        entry.Position--;
                    }
                }
                else if ((newPosition <= entry.Position) && (entry.Position < oldPosition))
                {
                    entry.Position++;
                }
            }
            hashtable.Clear();
            return flag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShiftEntryIndex(int index, int oldPosition, bool lookup)
        {
            int newPosition = MapIndex(index);
            if (newPosition != oldPosition)
            {
                this.RemapEntries(HistoryEntries, newPosition, oldPosition, false, false);
            }
            if (this.RemapEntries(Archive, newPosition, oldPosition, true, lookup))
            {
                RecentEntry.SaveCache();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ClearEntryRefs<T>(List<T> EntryList, int position, bool markBroken) where T: RecentEntry
        {
            bool flag = false;
            foreach (T entry in EntryList)
            {
                if (entry.IsBroken)
                {
                    flag = true;
                }
                else if (entry.Position == position)
                {
                    flag = true;
                    if (markBroken)
                    {
                        entry.IsBroken = true;
                    }
                    else
                    {
                        entry.Position = -1;
                        entry.UseCount = 0;
                    }
                }
                else if (entry.Position > position)
                {
                    // After shifting down, the entry is kept only if the clause now at that index
                    // still has its revision; otherwise it is detached.
                    entry.Position--;
                    if (entry.UseCount != Clauses[entry.Position].Revision)
                    {
                        flag = true;
                        entry.Position = -1;
                        entry.UseCount = 0;
                    }
                }
            }
            return flag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveEntry(int position)
        {
            if (this.ClearEntryRefs<RecentEntry>(HistoryEntries, position, false))
            {
                RecentEntry.SaveApps();
            }
            if (this.ClearEntryRefs<RecentEntry>(Archive, position, true))
            {
                RecentEntry.SaveCache();
                RecentEntry.PruneStaleEntries();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RebuildIndex()
        {
            Hashtable hashtable = new Hashtable(CountOf(Clauses));
            for (int index = 0; index < CountOf(Clauses); index++)
            {
                SortKey key = Clauses[index];
                if (!HasKey(hashtable, key.Revision))
                {
                    AddKey(hashtable, key.Revision, index);
                }
            }
            if (RefreshEntries(HistoryEntries, hashtable, false))
            {
                RecentEntry.SaveApps();
            }
            if (RefreshEntries(Archive, hashtable, true))
            {
                RecentEntry.SaveCache();
                RecentEntry.PruneStaleEntries();
            }
            ClearLookup(hashtable);
        }
    }
}
