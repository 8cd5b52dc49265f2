/*
 * Builds the call-log list and the skin list and assigns each item its vertical position. Process
 * keeps a single reader in the shared Current field and replaces it only when the mode changes.
 * Apply uses that reader's count to resolve records against Index. It then prepends call rows, day
 * headers and optional charge summaries to the shared Slots list, charges calls and trims stored
 * stamps, and always ends with Layout. Rebuild fills Ranges from the skin settings and also lays
 * them out, and GetGroupId maps a row through Lookups and Clauses.
 */
namespace App
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Text;


    partial class Indexer
    {

        /// <summary>
        /// Maps the display setting onto a reader mode; any value other than Update, CallLog
        /// included, yields the CallLog mode.
        /// </summary>
        public static void Process(ContactSettings.DisplayMode mode)
        {
            switch (mode)
            {
                case ContactSettings.DisplayMode.CallLog:
                    Process(RecordBase.Mode2.CallLog);
                    break;
                case ContactSettings.DisplayMode.Update:
                    Process(RecordBase.Mode2.Update);
                    break;
                default:
                    Process(RecordBase.Mode2.CallLog);
                    break;
            }
        }

        /// <summary>
        /// Asking for the mode Current already has returns early, so the existing reader and its
        /// state are kept. Otherwise the old reader goes through ResetResource before a new one is
        /// built from PhoneStatusWindow.contactTypeHandle. An unlisted mode gets a plain
        /// RecordBase.
        /// </summary>
        public static void Process(RecordBase.Mode2 mode)
        {
            if (Current != null)
            {
                if (Current.Mode == mode)
                {
                    return;
                }
                ResetResource(Current);
            }
            switch (mode)
            {
                case RecordBase.Mode2.CallLog:
                    Current = new CallLogReader(PhoneStatusWindow.contactTypeHandle);
                    break;
                case RecordBase.Mode2.Update:
                    Current = new RecordUpdater(PhoneStatusWindow.contactTypeHandle);
                    break;
                default:
                    Current = new RecordBase(PhoneStatusWindow.contactTypeHandle);
                    break;
            }
        }

        /// <summary>
        /// rebuild clears the view first and later treats every record as new. rescan resolves and
        /// re-renders all records. Without either, only the first m_Count records, as set by
        /// TryGetCount, are resolved and prepended. When TryGetCount fails, only Layout runs.
        /// </summary>
        public static void Apply(bool rebuild, bool rescan)
        {
            int m_Count;
            bool m_Found;
            Hashtable m_Seen;
            CallRecord m_Charge;
            bool m_ChargesChanged;
            string m_Text;
            string m_Detail;
            bool m_Exact;

            if (rebuild)
            {
                SetRefreshing(false);
                ClearView();
            }

            m_Count = 0;
            if (TryGetCount(Current, ref m_Count))
            {
                m_Found = false;
                // m_Seen holds numbers looked up without success in this pass, so a number
                // repeated over many rows costs at most one TryReadEntry call; it is cleared once
                // the pass ends.
                m_Seen = new Hashtable(CountEntries(Records));
                for (int m_i = 0; m_i < CountEntries(Records); m_i++)
                {
                    // Without rescan, only rows before m_Count are resolved; with m_Count 3, rows
                    // 0 to 2 are examined and older rows are left untouched.
                    if (!rescan && m_i >= m_Count)
                    {
                        break;
                    }
                    RecentEntry m_Row = Records[m_i];
                    string m_Key = RecentEntry.NormalizePath(m_Row.Location);
                    if (HasKey(Index, m_Key))
                    {
                        CopyFields(m_Key, m_Row, (int)ReadKey(Index, m_Key));
                    }
                    // Any examined record not in the index yet is looked up once per number.
                    else if (!HasKey(m_Seen, m_Key))
                    {
                        if (TryReadEntry(m_Key, m_Row))
                        {
                            m_Found = true;
                            // After a successful read, the row takes its fields from the last
                            // Archive position.
                            CopyFields(m_Key, m_Row, CountEntries(Archive) - 1);
                        }
                        else
                        {
                            WriteKey(m_Seen, m_Key, 0);
                        }
                    }
                    else
                    {
                        // Later rows with a number whose lookup already failed are marked
                        // unresolved, with use count 0 and position -1.
                        m_Row.UseCount = 0;
                        m_Row.Position = -1;
                    }
                }
                ClearLookup(m_Seen);

                if (rebuild)
                {
                    // After a rebuild, every record counts as new, so all of them become rows
                    // below.
                    m_Count = CountEntries(Records);
                }
                m_Charge = null;
                m_ChargesChanged = false;

                if (m_Count > 0)
                {
                    DateTime m_Today = GetToday();
                    DateTime m_Now = GetToday();
                    // Today and yesterday both come from GetToday, so every header in the pass is
                    // labelled against the same day.
                    DateTime m_Yesterday = m_Now.Subtract(new TimeSpan(1, 0, 0, 0));
                    DateTime m_Day = default(DateTime);
                    DateTime m_Billed = default(DateTime);
                    DateTime m_RowDay = default(DateTime);
                    // Unless GetPrimaryFlag16384 is On, the limit stays 100, which is above zero,
                    // so the charging step in the row loop never runs.
                    int m_Limit = 100;
                    if (ContactSettings.GetPrimaryFlag16384() == ContactSettings.Toggle.On)
                    {
                        m_Limit = GetChargeLimit();
                    }

                    //posunuti existujicich radek
                    for (int m_j = CountMarkers(Slots) - 1; m_j >= 0; m_j--)
                    {
                        TextItem m_Slot = Slots[m_j];
                        // Existing items point into Records, and the new rows take indices 0 to
                        // m_Count - 1. Each old index therefore moves down by m_Count: with
                        // m_Count 3, an item at 0 becomes 3.
                        m_Slot.Index += m_Count;
                        if (m_Slot.Owner > EntryKind.Header && (rebuild || rescan))
                        {
                            RecentEntry m_SlotRow = Records[m_Slot.Index];
                            FormatEntry(m_SlotRow, out m_Text, out m_Detail, Kind.Calls);
                            m_Slot.Text = m_Text;
                            m_Slot.Caption = FormatDuration(m_SlotRow, m_Detail);
                        }
                    }

                    // Rows are generated from the oldest new record towards index 0. Each is
                    // inserted at position 0, so the newest ends on top.
                    int m_r = m_Count - 1;
                    m_RowDay = Records[m_r].LastUsed.Date;
                    if (ContactSettings.GetPrimaryFlag16384() == ContactSettings.Toggle.On)
                    {
                        m_Charge = CallRecord.FindCharge(CallPlans, ref m_RowDay, out m_Exact);
                    }
                    // Leading non-call items of the old list are removed so a header for the old
                    // top day can be regenerated below. They are kept, and m_Day becomes the new
                    // day, only when the days differ and a different charge applies to the old
                    // day; then no second header for the old day is emitted.
                    if (CountEntries(Records) > m_Count && CountMarkers(Slots) > 0)
                    {
                        m_Day = Records[m_Count].LastUsed.Date;
                        for (int m_k = 0; m_k < CountMarkers(Slots); m_k++)
                        {
                            if (Slots[m_k].Owner > EntryKind.Header)
                            {
                                break;
                            }
                            if (DatesDiffer(m_RowDay, m_Day) && m_Charge != null && m_Charge != CallRecord.FindCharge(CallPlans, ref m_Day, out m_Exact))
                            {
                                m_Day = m_RowDay;
                                break;
                            }
                            // m_k-- makes the loop examine the same position again after the
                            // removal.
                            RemoveSlotAt(Slots, m_k--);
                        }
                    }
                    else
                    {
                        // With no older records or no existing items, grouping starts at the
                        // oldest new row's day.
                        m_Day = m_RowDay;
                    }

                    if (m_Charge != null)
                    {
                        m_Billed = m_Charge.ModifiedAt.ToUniversalTime();
                    }

                    //prubezne generuju radky pro jednotlive hovory
                    for (; m_r >= 0; m_r--)
                    {
                        RecentEntry m_Row = Records[m_r];
                        m_RowDay = m_Row.LastUsed.Date;
                        // On a day change, the header inserted carries the day of the group just
                        // finished (m_Day) and points at the row below, m_r + 1. If a different
                        // charge applies to the new day, the finished charge's summary is inserted
                        // above that header, and charging switches to the new charge.
                        if (DatesDiffer(m_RowDay, m_Day))
                        {
                            bool m_NewDay = true;
                            string m_DayText = DescribeDateChange(ref m_Day, ref m_Today, ref m_Yesterday, ref m_NewDay);
                            TextItem m_DayItem = new TextItem(false);
                            m_DayItem.Owner = EntryKind.Header;
                            m_DayItem.Index = m_r + 1;
                            m_DayItem.Text = m_DayText;
                            Slots.Insert(0, m_DayItem);
                            m_Day = m_RowDay;
                            if (m_Charge != null)
                            {
                                CallRecord m_NextCharge = CallRecord.FindCharge(CallPlans, ref m_RowDay, out m_Exact);
                                if (m_Charge != m_NextCharge)
                                {
                                    InsertChargeSummary(0, m_r + 1, m_Charge);
                                    m_Charge = m_NextCharge;
                                    m_Billed = m_Charge.ModifiedAt.ToUniversalTime();
                                }
                            }
                        }

                        // A call is charged only when the limit is zero or below, a charge is
                        // active, and the call is later than the charge's last modification. That
                        // time is re-read after each charge, so later calls are compared with it.
                        // Each charged call takes the first pending alert from Labels, if any.
                        if (m_Limit <= 0 && m_Charge != null && IsAfter(m_Row.LastUsed.ToUniversalTime(), m_Billed))
                        {
                            Alert m_Alert = null;
                            if (CountAlerts(Labels) > 0)
                            {
                                m_Alert = Labels[0];
                                RemoveAlertAt(Labels, 0);
                            }
                            PlanStore.ChargeCall(m_Charge, CallPlans, m_Row, rebuild, m_Alert);
                            m_Billed = m_Charge.ModifiedAt.ToUniversalTime();
                            m_ChargesChanged = true;
                        }

                        FormatEntry(m_Row, out m_Text, out m_Detail, Kind.Calls);
                        TextItem m_RowItem = new TextItem(false);
                        m_RowItem.Owner = EntryKind.Call;
                        m_RowItem.Index = m_r;
                        m_RowItem.Text = m_Text;
                        m_RowItem.Caption = FormatDuration(m_Row, m_Detail);
                        Slots.Insert(0, m_RowItem);
                    }

                    // Alerts left over after charging are discarded.
                    if (m_Limit <= 0 && CountAlerts(Labels) > 0)
                    {
                        ClearLabels(Labels);
                    }

                    // The group of the newest rows still lacks its header, so one for m_Day goes
                    // on top. The active charge's summary is then inserted at position 0, above
                    // it.
                    bool m_FirstDay = true;
                    string m_FirstText = DescribeDateChange(ref m_Day, ref m_Today, ref m_Yesterday, ref m_FirstDay);
                    TextItem m_FirstItem = new TextItem(false);
                    m_FirstItem.Owner = EntryKind.Header;
                    m_FirstItem.Index = 0;
                    m_FirstItem.Text = m_FirstText;
                    Slots.Insert(0, m_FirstItem);
                    InsertChargeSummary(0, 0, m_Charge);

                    if (Stamps != null && CountCharges(Stamps) > 0)
                    {
                        // Trailing stamps that ended no later than the oldest record are removed.
                        // With end times 10, 8, 5, 3 and an oldest record at 6, the scan stops at
                        // 8, so m_c becomes 2 and the two stamps 5 and 3 are removed.
                        DateTime m_Oldest = Records[CountEntries(Records) - 1].LastUsed;
                        int m_c = CountCharges(Stamps) - 1;
                        while (m_c >= 0 && !IsAfter(Stamps[m_c].EndedAt, m_Oldest))
                        {
                            m_c--;
                        }
                        m_c++;
                        int m_Stale = CountCharges(Stamps) - m_c;
                        if (m_Stale > 0)
                        {
                            m_ChargesChanged = true;
                            RemoveChargeRange(Stamps, m_c, m_Stale);
                        }
                    }

                    // Stamps are written only when a call was charged or stamps were trimmed.
                    if (m_ChargesChanged)
                    {
                        CallRecord.SaveRecords(Stamps);
                    }
                }
                else if (rebuild || rescan)
                {
                    // With no new rows, a rebuild or rescan only re-renders existing call rows in
                    // place.
                    for (int m_n = 0; m_n < CountMarkers(Slots); m_n++)
                    {
                        TextItem m_Refresh = Slots[m_n];
                        if (m_Refresh.Owner > EntryKind.Header)
                        {
                            RecentEntry m_RefreshRow = Records[m_Refresh.Index];
                            FormatEntry(m_RefreshRow, out m_Text, out m_Detail, Kind.Calls);
                            m_Refresh.Text = m_Text;
                            m_Refresh.Caption = FormatDuration(m_RefreshRow, m_Detail);
                        }
                    }
                }

                // SaveCache runs only when at least one lookup in this pass succeeded.
                if (m_Found)
                {
                    RecentEntry.SaveCache();
                }
            }

            // Layout runs on every path, including when TryGetCount fails.
            Layout(Kind.Calls, Slots);
        }

        /// <summary>
        /// Nothing happens when GetPrimaryFlag16384 is Off or charge is null. The text holds the
        /// charge and then the duration, split into whole total hours, minutes and seconds with
        /// resource-string formats. A duration of 1 day 2 h 5 min 9 s gives hours 26, minutes 5 and
        /// seconds 9. An Item already at position is replaced rather than stacked.
        /// </summary>
        private static void InsertChargeSummary(int position, int index, CallRecord charge)
        {
            StringBuilder text;
            TextItem row;
            if (ContactSettings.GetPrimaryFlag16384() == ContactSettings.Toggle.Off)
            {
                return;
            }
            if (charge == null)
            {
                return;
            }
            text = new StringBuilder();
            text.Append(charge.Charge.ToString(AppStrings.Resources2.GetString(24626)));
            text.Append(AppStrings.Resources2.GetString(24632));
            text.Append(((int)charge.Duration.TotalHours).ToString());
            text.Append(AppStrings.Resources2.GetString(24640));
            text.Append(charge.Duration.Minutes.ToString(AppStrings.Resources2.GetString(24646)));
            text.Append(AppStrings.Resources2.GetString(24654));
            text.Append(charge.Duration.Seconds.ToString(AppStrings.Resources2.GetString(24660)));
            text.Append(AppStrings.Resources2.GetString(24668));
            if (CountMarkers(Slots) > position && Slots[position].Owner == EntryKind.Item)
            {
                RemoveSlotAt(Slots, position);
            }
            row = new TextItem(false);
            row.Owner = EntryKind.Item;
            row.Index = index;
            row.Text = text.ToString();
            Slots.Insert(position, row);
        }

        /// <summary>
        /// Refills Ranges with one item per skin entry marked default that has a non-empty title,
        /// and Index holds the entry's position in SkinEntries. After sorting, an entry with Index
        /// -1 and the default label is put first, so it stays on top whatever the sort does. The
        /// list is then laid out.
        /// </summary>
        public void Rebuild()
        {
            ContactSettings.SkinEntry skin;
            TextItem item;
            TextItem defaultItem;

            ClearMarkers(Ranges);
            for (int index = 0; index < CountSkins(ContactSettings.SkinEntries); index++)
            {
                skin = ContactSettings.SkinEntries[index];
                if (skin.IsDefault == ContactSettings.Toggle.On && TextLength(skin.Title) > 0)
                {
                    item = new TextItem(false);
                    item.Index = index;
                    item.Text = skin.Title;
                    Ranges.Add(item);
                }
            }
            SortItems(Ranges);
            defaultItem = new TextItem(false);
            defaultItem.Index = -1;
            defaultItem.Text = SettingsLoader.DefaultLabel;
            Ranges.Insert(0, defaultItem);
            Layout(Kind.Skins, Ranges);
        }

        /// <summary>
        /// Stacks items downwards from ReadTop. Rank is an item's first position and Score its
        /// last, inclusive. Items up to Header take the line height for the kind, the others its
        /// block height. With top 10 and line height 20, an item gets Rank 10 and Score 29, and the
        /// next one starts at 30. The final end is stored with SetValue.
        /// </summary>
        public static void Layout(Indexer.Kind kind, List<TextItem> list)
        {
            TextItem item;
            int slot;
            int top = ReadTop();
            for (int i = 0; i < list.Count; i++)
            {
                item = list[i];
                item.Rank = top;
                slot = ReadKind(kind);
                if (item.Owner <= EntryKind.Header)
                {
                    top = top + GetLineHeight(slot);
                }
                else
                {
                    top = top + GetBlockHeight(slot);
                }
                item.Score = top - 1;
            }
            SetValue(kind, top);
            UpdateState(kind);
        }

        /// <summary>
        /// The row's Lookups entry gives an index into Clauses, and that clause's Priority is
        /// returned.
        /// </summary>
        public int GetGroupId(int row)
        {
            return Clauses[Lookups[row].Index].Priority;
        }

    };

}
