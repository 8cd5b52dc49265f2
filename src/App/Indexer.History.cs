/*
 * Keeps recent-call entries linked to contact records, turns them into display text, and builds
 * and trims the marker lists for the history and queue views. RefreshEntries, TryReadEntry,
 * CopyFields and CopyEntry keep an entry's UseCount and Position in step with a lookup table or
 * with Archive, and Position -1 marks an entry with no link. FormatEntry and FormatDuration
 * produce the strings that BuildSchedule places into Gaps as day headers and item markers. Slots
 * is tied to Records by each marker's Index, so Flush, AdvanceSlots and ConsumeSlots shift or drop
 * markers when records go away, then scroll the queue by the number of locked item markers they
 * removed.
 */
namespace App
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;

	internal partial class Indexer
	{
		/// <summary>
		/// Returns whether any entry changed. A broken entry counts as a change on every call but
		/// is left untouched. An entry with UseCount 0 is skipped. Otherwise UseCount is used as
		/// the key into positions: a missing key unlinks the entry and can mark it broken, while a
		/// present key updates Position. Example: UseCount 7, Position 2 and positions {7→5} give
		/// Position 5 and true.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool RefreshEntries(List<RecentEntry> entry, Hashtable positions, bool markBroken)
		{
			bool changed = false;
			foreach (RecentEntry item in entry)
			{
				if (item.IsBroken)
				{
					changed = true;
					continue;
				}
				if (item.UseCount != 0)
				{
					if (!positions.Contains(item.UseCount))
					{
						changed = true;
						item.UseCount = 0;
						item.Position = -1;
						if (markBroken)
						{
							item.IsBroken = true;
						}
						continue;
					}
					// The value is unboxed, so the table must hold boxed ints or the cast throws.
					int position = (int) positions[item.UseCount];
					if (item.Position != position)
					{
						changed = true;
						item.Position = position;
					}
				}
			}
			return changed;
		}

		/// <summary>
		/// Sets primary to the title and secondary to the extra text built in sb. With the toggle
		/// off, primary is the trimmed Location and secondary is empty. With it on, the branches
		/// are tried in order: a linked record's SecondaryKey, then Target for History, then Target
		/// when the text is empty, then Target for a plain entry whose Arguments match.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void FormatEntry(object entry, out string primary, out string secondary, Kind kind)
		{
			RecentEntry item = (RecentEntry) entry;
			string text = item.Location;
			// Over-long text keeps its first RetryCount characters. For example, with RetryCount
			// 10, a 14-character text yields its first 10 characters followed by the suffix.
			if (TextLength(text) > ContactSettings.RetryCount)
			{
				text = (string) Concat(Slice(text, 0, ContactSettings.RetryCount), SettingsLoader.Suffix);
			}
			StringBuilder sb = new StringBuilder();
			if (GetToggle() == ContactSettings.Toggle.Enabled)
			{
				if (TextLength(item.Label) > 0)
				{
					Append(sb, AppStrings.Resources2.GetString(24472));
					Append(sb, item.Label);
				}
				// Position >= 0 guards the Clauses index, because -1 marks an entry with no linked
				// record.
				if (item.UseCount != 0 && item.Position >= 0)
				{
					primary = Clauses[item.Position].SecondaryKey;
					Append(sb, AppStrings.Resources2.GetString(24480));
					Append(sb, text);
				}
				else if (kind == Kind.History && TextLength(item.Target) > 0)
				{
					primary = item.Target;
					Append(sb, AppStrings.Resources2.GetString(24488));
					Append(sb, text);
				}
				else if (TextLength(text) == 0 && TextLength(item.Target) > 0)
				{
					primary = item.Target;
				}
				else if (TextLength(item.Target) > 0 && item.Kind == RecentEntry.EntryKind.None && Matches(item.Arguments, AppStrings.Resources2.GetString(24496)))
				{
					primary = item.Target;
				}
				else
				{
					primary = text;
				}
			}
			else
			{
				primary = text;
			}
			// Any empty result, including an empty Target never reached here, falls back to one
			// fixed resource string.
			if (primary == null || TextLength(primary) <= 0)
			{
				primary = AppStrings.Resources2.GetString(24554);
			}
			secondary = sb.ToString();
		}

		/// <summary>
		/// Starts with LastUsed in TimeFormat. Resolved and Unresolved entries test the span with
		/// IsBlankSpan and all others with IsShortSpan; when the test fails, a duration is added.
		/// The duration is Added minus LastUsed, shown as whole TotalHours followed by the Minutes
		/// and Seconds components. Example: 1h 5m 30s gives 1, then 5 and 30 in their formats.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string FormatDuration(object entry, object label)
		{
			RecentEntry item = (RecentEntry) entry;
			StringBuilder builder = new StringBuilder();
			Append(builder, item.LastUsed.ToString(SettingsLoader.TimeFormat));
			bool sameSpan;
			if (item.Kind == RecentEntry.EntryKind.Resolved || item.Kind == RecentEntry.EntryKind.Unresolved)
			{
				sameSpan = IsBlankSpan(item.Added, item.LastUsed);
			}
			else
			{
				sameSpan = IsShortSpan(item.Added, item.LastUsed);
			}
			if (!sameSpan)
			{
				Append(builder, AppStrings.Resources2.GetString(24570));
				TimeSpan timeSpan = item.Added.Subtract(item.LastUsed);
				// Under one hour the hour part is left out, so 0h 4m 9s shows only minutes and
				// seconds.
				if (timeSpan.TotalHours >= 1.0)
				{
					int hours = (int) timeSpan.TotalHours;
					Append(builder, hours.ToString());
					Append(builder, AppStrings.Resources2.GetString(24576));
				}
				Append(builder, timeSpan.Minutes.ToString(AppStrings.Resources2.GetString(24582)));
				Append(builder, AppStrings.Resources2.GetString(24590));
				Append(builder, timeSpan.Seconds.ToString(AppStrings.Resources2.GetString(24596)));
			}
			if (item.IsPinned())
			{
				Append(builder, AppStrings.Resources2.GetString(24560));
			}
			// label comes last, after the pinned marker.
			Append(builder, label);
			return builder.ToString();
		}

		/// <summary>
		/// Rebuilds Gaps from empty. Each entry gets one item marker, preceded by a header whenever
		/// its day differs from the last one seen, and both markers carry the entry's index i. The
		/// History layout is then applied to the result. lastDate starts at default(DateTime), and
		/// first is passed by ref so DescribeDateChange can tell the first header apart.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static void BuildSchedule()
		{
			ClearMarkers(Gaps);
			DateTime today = GetNow();
			DateTime now = GetNow();
			DateTime yesterday = now.Subtract(new TimeSpan(1, 0, 0, 0));
			DateTime lastDate = default(DateTime);
			bool first = true;
			for (int i = 0; i < CountOf(HistoryEntries); i++)
			{
				RecentEntry entry = HistoryEntries[i];
				DateTime date = entry.LastUsed.Date;
				// Assumes HistoryEntries is ordered so that a date change starts a new group. The header
				// takes the index of the first entry in its group.
				if (IsNewDay(date, lastDate))
				{
					lastDate = date;
					TextItem header = new TextItem(false);
					header.Owner = EntryKind.Header;
					header.Index = i;
					header.Text = DescribeDateChange(ref date, ref today, ref yesterday, ref first);
					Gaps.Add(header);
				}
				string primary;
				string secondary;
				FormatEntry(entry, out primary, out secondary, Kind.History);
				TextItem item = new TextItem(false);
				item.Owner = EntryKind.Item;
				item.Index = i;
				item.Text = primary;
				// The caption is the hour, a separator and the minute, each in a resource format,
				// with secondary from FormatEntry appended.
				item.Caption = (string) Concat(entry.LastUsed.Hour.ToString(AppStrings.Resources2.GetString(24604)), AppStrings.Resources2.GetString(24612), entry.LastUsed.Minute.ToString(AppStrings.Resources2.GetString(24618)));
				item.Caption = (string) Concat(item.Caption, secondary);
				Gaps.Add(item);
			}
			Layout(Kind.History, Gaps);
		}

		/// <summary>
		/// Copies the link fields. Label is replaced only by a non-empty source label, so an
		/// existing label is kept otherwise.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void CopyEntry(ref RecentEntry target, RecentEntry source)
		{
			target.UseCount = source.UseCount;
			target.Position = source.Position;
			if (TextLength(source.Label) > 0)
			{
				target.Label = source.Label;
			}
		}

		/// <summary>
		/// Looks number up through IContact_Find, passing 127 as the capacity of a 128-character
		/// buffer. A nonzero return, or an empty number, unlinks source and returns false. On
		/// success a new entry is appended to Archive and number is mapped to its archive index in
		/// Index, which CopyFields can later read.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static bool TryReadEntry(object number, object entry)
		{
			RecentEntry source = (RecentEntry) entry;
			StringBuilder stringBuilder = new StringBuilder(128);
			int contactId;
			int labelIndex;
			if (TextLength(number) > 0 && PhoneStatusWindow.IContact_Find(PhoneStatusWindow.OutlookAppHandle, out contactId, (string) number, out labelIndex, stringBuilder, 127) == 0)
			{
				string found = (string) TrimText(stringBuilder.ToString());
				if (TextLength(found) > 0)
				{
					// A leading '0' is dropped before the containment test. Example: found "0123"
					// with number "5550123" becomes "123", which occurs in number, so the match is
					// accepted.
					if (CharAt(found, 0) == '0')
					{
						found = (string) SliceFrom(found, 1);
					}
					if (TextLength(found) > 0 && FindText(number, found) < 0)
					{
						source.UseCount = 0;
						source.Position = -1;
						source.Label = "";
						return false;
					}
				}
				RecentEntry added = new RecentEntry();
				added.UseCount = contactId;
				added.Position = IndexOfRecord(contactId);
				added.Location = (string) number;
				// labelIndex picks a label only when it lies within SettingsLoader.Items; any
				// other value gives an empty label and Unknown.
				if (labelIndex >= 0 && labelIndex < SettingsLoader.Items.Length)
				{
					added.Origin = (RecentEntry.Category) (byte) labelIndex;
					added.Label = SettingsLoader.Items[(byte) added.Origin];
				}
				else
				{
					added.Label = "";
					added.Origin = RecentEntry.Category.Unknown;
				}
				source.Label = added.Label;
				// DisplayName comes from the raw buffer text if anything was written, else from
				// source.Location.
				if (BuilderLength(stringBuilder) > 0)
				{
					added.DisplayName = (string) NormalizeText(stringBuilder.ToString());
				}
				else
				{
					added.DisplayName = source.Location;
				}
				source.DisplayName = added.DisplayName;
				Archive.Add(added);
				// Count minus one is the index of the entry just added.
				SetItem(Index, number, CountOf(Archive) - 1);
				return true;
			}
			source.UseCount = 0;
			source.Position = -1;
			source.Label = "";
			return false;
		}

		/// <summary>
		/// Copies the archived entry at index into entry. Location is replaced by DisplayName only
		/// when number matches the trimmed DisplayName.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void CopyFields(object number, object entry, int index)
		{
			RecentEntry stored = Archive[index];
			RecentEntry target = (RecentEntry) entry;
			target.UseCount = stored.UseCount;
			target.Position = stored.Position;
			target.Label = stored.Label;
			target.Origin = stored.Origin;
			target.DisplayName = stored.DisplayName;
			if (SameText(number, TrimText(stored.DisplayName)))
			{
				target.Location = stored.DisplayName;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static bool TryDeleteFile(object value)
		{
			// Null, empty, or a path with no file count as done; only an exception from
			// DeleteFile gives false.
			if (value == null)
			{
				return true;
			}
			if (TextLength(value) <= 0)
			{
				return true;
			}
			if (!FileExists(value))
			{
				return true;
			}
			try
			{
				DeleteFile(value);
				return true;
			}
			catch
			{
				return false;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static void ResolveStates()
		{
			for (int i = 0; i < CountOf(Records); i++)
			{
				// Unresolved records whose file no longer exists are promoted to Resolved before
				// the state is saved and committed.
				if (Records[i].Kind == RecentEntry.EntryKind.Unresolved && !FileExists(Records[i].Arguments))
				{
					Records[i].Kind = RecentEntry.EntryKind.Resolved;
				}
			}
			// Flush(true) clears the queue markers, the scroll and the record pointers before
			// Apply runs.
			Flush(true);
			Apply(true, false);
		}

		/// <summary>
		/// ConsumeSlots calls this with false when it consumes every marker, so Records keeps its
		/// pointers.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static void Flush(bool clearRecords)
		{
			ClearMarkers(Slots);
			ResetScroll(Kind.Queue);
			if (clearRecords)
			{
				ClearPointers(Records);
			}
		}

		/// <summary>
		/// Does nothing for token 0 or when no record has the token. Only the first matching record
		/// is removed.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static void AdvanceSlots(uint token)
		{
			if (token == 0)
			{
				return;
			}
			int found = -1;
			for (int j = 0; j < CountOf(Records); j++)
			{
				if (Records[j].Token == token)
				{
					found = j;
					break;
				}
			}
			if (found < 0)
			{
				return;
			}
			// The day is read before removal, because afterwards slot found holds the next record.
			DateTime day = Records[found].LastUsed;
			RemoveRecordAt(Records, found);
			int removedLocked = 0;
			// Walks from the removed record's position onward, assuming a marker never sits before
			// its record. Markers of the removed record are dropped, but its day header stays while
			// the next call, now at found, is of the same day. k-- makes the next marker be read at
			// the same slot, and later markers shift their Index down by one to follow the record
			// list.
			for (int k = found; k < CountMarkers(Slots); k++)
			{
				TextItem item = Slots[k];
				if (item.Index < found)
				{
					continue;
				}
				if (item.Index > found)
				{
					item.Index--;
					continue;
				}
				if (item.Owner <= EntryKind.Header && found < CountOf(Records) && !DatesDiffer(Records[found].LastUsed, day))
				{
					continue;
				}
				if (item.Owner > EntryKind.Header && item.IsLocked)
				{
					removedLocked++;
				}
				RemoveItem(Slots, k--);
			}
			// Only item markers are counted; removed headers never scroll the view.
			ScrollByRows(Kind.Queue, removedLocked);
		}

		/// <summary>
		/// Drops the first count item markers and every header met before count items have been
		/// seen; later markers have their Index lowered by count. Example: [H, I0, I1, H, I2] with
		/// count 2 keeps the second H and I2, both shifted down by 2.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static void ConsumeSlots(uint count)
		{
			if (count == 0)
			{
				return;
			}
			// The count is compared with all markers, headers included, so consuming at least that
			// many clears Slots outright.
			if (CountMarkers(Slots) <= count)
			{
				Flush(false);
				return;
			}
			int removedLocked = 0;
			int seen = 0;
			for (int c = 0; c < CountMarkers(Slots); c++)
			{
				TextItem item = Slots[c];
				if (item.Owner > EntryKind.Header)
				{
					seen++;
					if (seen > count)
					{
						item.Index -= (int) count;
						continue;
					}
					if (item.IsLocked)
					{
						removedLocked++;
					}
					// c-- makes the loop read the marker that moved into slot c.
					RemoveItem(Slots, c--);
				}
				else
				{
					if (seen >= count)
					{
						item.Index -= (int) count;
						continue;
					}
					RemoveItem(Slots, c--);
				}
			}
			ScrollByRows(Kind.Queue, removedLocked);
		}
	}
}
