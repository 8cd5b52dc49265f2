/*
 * Turns the marked contact into the flat list of rows in Entries that the detail view draws, and
 * holds small static helpers over the class's shared lists and per-Kind arrays. BuildDetail clears
 * Entries, appends a header, title and caption, then one field entry per number, mail address,
 * postal address and note through AddField, and ends by calling LayoutSegments. LayoutSegments
 * walks Entries once, wraps each field's text and inserts spacer, separator and text-line rows
 * around it, giving rows a Rank (top) and Score (bottom) from a running offset below the Layout
 * top. The static constructor creates the shared lists, and the Kind helpers read and write the
 * Tops, Sizes, Scrolls and Flags arrays by the enum's integer value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace App
{
	internal partial class Indexer
	{
		/// <summary>
		/// Adds a plain entry with the given kind, index, Rank and Score; BuildDetail uses it for
		/// the header, title and caption, whose Rank and Score LayoutSegments sets later.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AppendSegment(ref List<ExtendedItem> items, ExtendedItem.CellKind kind, int index, int rank, int score)
		{
			ExtendedItem item = new ExtendedItem();
			item.Index = index;
			item.Kind = kind;
			item.Rank = rank;
			item.Score = score;
			items.Add(item);
		}

		/// <summary>
		/// Builds the detail of the selected contact (the marked row of Lookups) and lays it out
		/// with the fonts of the handle: a header row with the picture size in Source, the name
		/// and company rows, then its numbers, mail addresses, postal addresses (the most complete
		/// first) and note as field rows grouped by Flags. No selection leaves the detail empty.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void BuildDetail(IntPtr handle)
		{
			// Entries is cleared before the selection check, so old rows never survive a call, and
			// LayoutSegments is not reached when nothing is marked.
			ClearSegments(Entries);
			// Only the first active row counts; any later marked rows are ignored.
			int row = Lookups.FindIndex(entry => entry.IsActive);
			if (row < 0)
			{
				return;
			}
			// The row's Index picks the sort key whose second and third keys become the title and
			// caption text; the same key is passed to AddField to mark rows.
			SortKey key = Clauses[Lookups[row].Index];
			PhoneStatusWindow.Contact contact = PhoneStatusWindow.Contacts[GetGroupId(row)];
			// The store holds no picture, so the header's Source stays empty.
			AppendSegment(ref Entries, ExtendedItem.CellKind.HeaderSmall, 0, 0, 0);
			// Title and caption must sit at positions 1 and 2, straight after the header:
			// LayoutSegments reads them as the two entries after a header and copies Entries[0]'s
			// Rank and Score onto them.
			AppendSegment(ref Entries, ExtendedItem.CellKind.Title, 1, 0, 0);
			AppendSegment(ref Entries, ExtendedItem.CellKind.Caption, 2, 0, 0);
			Entries[1].Details = key.SecondaryKey;
			Entries[2].Details = key.TertiaryKey;
			// place is the position within the group used for the mark code; for numbers it rises
			// for every number, even one AddField skips, so the second number is code 1 whatever
			// happened to the first.
			int place = 0;
			foreach (KeyValuePair<int, string> number in contact.Numbers)
			{
				ExtendedItem item = new ExtendedItem();
				item.Details = number.Value;
				// The number's dictionary key serves both as its category and as the index into
				// SettingsLoader.Items for its label.
				item.Config = (RecentEntry.Category)number.Key;
				// A number field outside SettingsLoader.Items has no label.
				AddField(key, item, 0u, place++, number.Key < SettingsLoader.Items.Length ? SettingsLoader.Items[number.Key] : "");
			}
			// For mail the place rises only for non-empty addresses, so with a blank Email1Address
			// the Email2Address gets code 16 (group 1, place 0).
			place = 0;
			foreach (string address in new string[] { contact.Email.Email1Address, contact.Email.Email2Address, contact.Email.Email3Address })
			{
				if (TextLength(address) > 0)
				{
					ExtendedItem item = new ExtendedItem();
					item.Details = address;
					AddField(key, item, 1u, place++, "");
				}
			}
			// Each postal address is one cell of country, postal code, state, city and street. An
			// empty one gives no row, and a cell goes before those that weigh less.
			List<ExtendedItem> cells = new List<ExtendedItem>();
			foreach (PhoneStatusWindow.AddressInfo address in contact.Addresses)
			{
				int count;
				// Null parts are passed on as empty strings, so BuildAddressCell never receives
				// null.
				ExtendedItem cell = BuildAddressCell(out count, address.Country ?? "", address.PostalCode ?? "", address.State ?? "", address.City ?? "", address.Street ?? "");
				if (count > 0)
				{
					// Inserting before the first cell of lower weight keeps cells in descending
					// weight with ties in the contact's order: weights 2, 3, 2 end as 3, 2, 2, the
					// two 2s as given.
					int at = cells.FindIndex(other => CellWeight(other.Kind) < CellWeight(cell.Kind));
					cells.Insert(at < 0 ? cells.Count : at, cell);
				}
			}
			// Addresses take places 0, 1, ... in weight order, so the heaviest one gets code 32.
			for (place = 0; place < cells.Count; place++)
			{
				AddField(key, cells[place], 2u, place, "");
			}
			// The note is group 3, place 0, which gives code 48.
			if (TextLength(contact.Notes) > 0)
			{
				ExtendedItem note = new ExtendedItem();
				note.Kind = ExtendedItem.CellKind.Note;
				note.Details = contact.Notes;
				AddField(key, note, 3u, 0, "");
			}
			// Layout runs only after every field is appended, because it inserts rows between them
			// and relies on the fields arriving in group order 0 to 3.
			LayoutSegments(handle);
		}

		// A field row of the detail, not laid out itself (Rank -1), in the group Flags. A field
		// whose label is switched off is left out. A marked contact's row is marked when its
		// code, the group times 16 plus its place in the group, is one the contact takes part with.
		private void AddField(SortKey key, ExtendedItem item, uint group, int place, string label)
		{
			// Checked before anything is set, so a skipped item is neither changed nor added.
			if (!HasMatchingFlag(label))
			{
				return;
			}
			item.Flags = group;
			item.Label = label;
			item.Rank = -1;
			item.Score = -1;
			// Group 2, place 1 gives 2 * 16 + 1 = 33.
			MarkFlags(key, item, (byte)(group * 16 + place));
			Entries.Add(item);
		}

		/// <summary>
		/// Walks Entries by index while inserting rows into it, so index is always moved past each
		/// inserted row. offset is the height laid out so far: a row's Rank is offset + baseOffset
		/// before its height is added, its Score that sum after, minus one. lastFlags and lastLabel
		/// decide where group and label breaks fall. A header is taken to be Entries[0], followed
		/// by the title and caption.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LayoutSegments(IntPtr handle)
		{
			if (CountSegments(Entries) <= 0)
			{
				return;
			}
			int baseOffset = GetKindTop(Kind.Layout);
			// Height of the spacer placed before each group and after the last one.
			int groupSpacing = ReadPosition(FontLayoutLoader.Positions, 14, 1);
			bool isFirst = true;
			int offset = 0;
			uint lastFlags = 0u;
			string lastLabel = "";
			int index = 0;
			int ownerIndex = 0;
			int top;
			while (index < CountSegments(Entries))
			{
				ExtendedItem item = Entries[index];
				item.Index = index;
				int mode = 0;
				ExtendedItem.CellKind kind = item.Kind;
				if (kind == ExtendedItem.CellKind.HeaderSmall || kind == ExtendedItem.CellKind.HeaderMedium || kind == ExtendedItem.CellKind.HeaderLarge)
				{
					item.Rank = offset + baseOffset;
					// The header band is position 10 plus the picture height.
					offset += ReadPosition(FontLayoutLoader.Positions, 10, 1);
					offset += item.Source.Height;
					// The header band is never shorter than GapSize.Height.
					if (MainForm2.GapSize.Height > offset)
					{
						offset = MainForm2.GapSize.Height;
					}
					item.Score = offset + baseOffset - 1;
					// The two entries after the header are wrapped with the title and caption
					// fonts and share the header band instead of adding height.
					item = Entries[++index];
					ownerIndex++;
					item.Index = ownerIndex;
					ParseFieldIndices(handle, ref item.ShortItems, item.Details, MainForm2.DetailTitleFont, FontLayoutLoader.Widths[11], ref item.Width, FontLayoutLoader.Flags[11]);
					item.Rank = Entries[0].Rank;
					item.Score = Entries[0].Score;
					item = Entries[++index];
					ownerIndex++;
					item.Index = ownerIndex;
					ParseFieldIndices(handle, ref item.ShortItems, item.Details, MainForm2.DetailCaptionFont, FontLayoutLoader.Widths[12], ref item.Width, FontLayoutLoader.Flags[12]);
					item.Rank = Entries[0].Rank;
					item.Score = Entries[0].Score;
					index++;
					continue;
				}
				// A group begins at the first field or when Flags changes; the Spacer inserted in
				// front moves the field one place down.
				if (isFirst || item.Flags != lastFlags)
				{
					isFirst = false;
					top = offset + baseOffset;
					offset += groupSpacing;
					ExtendedItem spacer = new ExtendedItem();
					spacer.Index = index;
					spacer.Kind = ExtendedItem.CellKind.Spacer;
					spacer.Rank = top;
					spacer.Score = offset + baseOffset - 1;
					Entries.Insert(index, spacer);
					index++;
					// The field's Index is updated to its new position so its text lines point
					// back to it.
					item.Index = index;
					ownerIndex = item.Index;
					index++;
					// From file revision 30000 the group's first text line carries the group style
					// (mode 1); older revisions insert a separate GroupStart row of PadMetrics
					// height instead.
					if (FontLayoutLoader.FileRevision >= 30000u)
					{
						mode = 1;
					}
					else
					{
						top = offset + baseOffset;
						offset += MainForm2.PadMetrics.Height;
						InsertItem(ExtendedItem.CellKind.GroupStart, index, ownerIndex, top, offset + baseOffset - 1);
						index++;
					}
				}
				else if (FontLayoutLoader.FileRevision >= 30000u && !AreEqual(item.Label, lastLabel))
				{
					mode = 2;
					ownerIndex = item.Index;
					index++;
				}
				else
				{
					// Otherwise a LabelRow of OffsetSize height follows the field: below revision
					// 30000 for every later field of a group, from it only for a field whose label
					// matches the previous one.
					top = offset + baseOffset;
					offset += MainForm2.OffsetSize.Height;
					ownerIndex = item.Index;
					index++;
					InsertItem(ExtendedItem.CellKind.LabelRow, index, ownerIndex, top, offset + baseOffset - 1);
					index++;
				}
				// ownerIndex is the field's current position; its text is wrapped into ShortItems,
				// which are read as the start offsets of its lines.
				item = Entries[ownerIndex];
				ParseFieldIndices(handle, ref item.ShortItems, item.Details, MainForm2.DetailTextFont, FontLayoutLoader.Widths[14], ref item.Width, FontLayoutLoader.Flags[14]);
				// ShortItems holds each line start plus an end, so n entries give n - 1 lines:
				// entries 0, 12, 20 give lines of 12 and 8 characters.
				for (int segment = 0; segment < ItemCount(item.ShortItems) - 1; segment++)
				{
					top = offset + baseOffset;
					int length = item.ShortItems[segment + 1] - item.ShortItems[segment];
					ExtendedItem row = new ExtendedItem();
					row.Index = item.Index;
					// Only the first line shows the label, and only when the group or label
					// differs from the previous field's.
					if (segment == 0 && (item.Flags != lastFlags || !AreEqual(item.Label, lastLabel)))
					{
						row.Label = item.Label;
					}
					switch (mode)
					{
						case 1:
							row.Kind = ExtendedItem.CellKind.GroupText;
							offset += MainForm2.PadMetrics.Height;
							break;
						case 2:
							row.Kind = ExtendedItem.CellKind.LabelText;
							offset += MainForm2.IndentMetrics.Height;
							break;
						default:
							row.Kind = ExtendedItem.CellKind.TextLine;
							offset += MainForm2.InsetSize.Height;
							break;
					}
					// mode is cleared so that only the first row uses the group or label style and
					// its height. Later rows use InsetSize.Height.
					mode = 0;
					// Each line is its slice of the field text with two resource strings removed.
					row.Details = (string)ReplaceText(ReplaceText(Slice(item.Details, (int)item.ShortItems[segment], length), AppStrings.Resources2.byz(25776), ""), AppStrings.Resources2.byz(25782), "");
					row.Rank = top;
					row.Score = offset + baseOffset - 1;
					// Lines copy the field's active, visible and locked state so they are drawn
					// like it.
					row.IsActive = item.IsActive;
					row.IsVisible = item.IsVisible;
					row.IsLocked = item.IsLocked;
					Entries.Insert(index, row);
					index++;
				}
				item = Entries[ownerIndex];
				top = offset + baseOffset;
				// Entries[index] is now the next original field, if any: a neighbour in the same
				// group gets an ItemEnd of SpacingSize height, the group's last field a GroupEnd
				// of StepSize height.
				if (index < CountSegments(Entries) && item.Flags == Entries[index].Flags)
				{
					offset += MainForm2.SpacingSize.Height;
					InsertItem(ExtendedItem.CellKind.ItemEnd, index, ownerIndex, top, offset + baseOffset - 1);
				}
				else
				{
					offset += MainForm2.StepSize.Height;
					InsertItem(ExtendedItem.CellKind.GroupEnd, index, ownerIndex, top, offset + baseOffset - 1);
				}
				index++;
				lastFlags = item.Flags;
				lastLabel = item.Label;
			}
			// The tail spacer's Score is offset + baseOffset without the minus one, the same value
			// passed to SetThreshold as the full laid-out height.
			top = offset + baseOffset;
			offset += groupSpacing;
			ExtendedItem tail = new ExtendedItem();
			tail.Index = index;
			tail.Kind = ExtendedItem.CellKind.Spacer;
			tail.Rank = top;
			tail.Score = offset + baseOffset;
			Entries.Add(tail);
			SetThreshold(offset + baseOffset);
			UpdateState(Kind.Layout);
		}

		/// <summary>
		/// FlushLog runs first; then the shared lists and the Index table are created empty,
		/// idleTimeoutTicks starts at 20000 and both flags are false.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static Indexer()
		{
			FlushLog();
			StartIndices = new List<int>();
			EndIndices = new List<int>();
			Clauses = new List<SortKey>();
			Lookups = new List<RankedItem>();
			Entries = new List<ExtendedItem>();
			Groups = new List<TextItem>();
			Nodes = new List<TextItem>();
			AlphaItems = new List<RankedItem>();
			BetaItems = new List<RankedItem>();
			GammaItems = new List<RankedItem>();
			Columns = new List<RankedItem>();
			Ranges = new List<TextItem>();
			Gaps = new List<TextItem>();
			Slots = new List<TextItem>();
			HistoryEntries = new List<RecentEntry>();
			Records = new List<RecentEntry>();
			Archive = new List<RecentEntry>();
			Labels = new List<Alert>();
			Index = new Hashtable();
			Kinds = new List<Kind>();
			idleTimeoutTicks = 20000L;
			Flag = false;
			IsReady = false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void FlushLog()
		{
			CacheHost.CacheManager.cab();
		}

		/// <summary>
		/// CanProceed and IsStalled return constants, so callers branching on them always take the
		/// same path.
		/// </summary>
		internal static bool CanProceed()
		{
			return true;
		}

		internal static bool IsStalled()
		{
			return false;
		}

		/// <summary>
		/// Each Clear and Count helper takes object and casts it to one list type; any other type
		/// throws InvalidCastException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearKinds(object list)
		{
			((List<Kind>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearInts(object list)
		{
			((List<int>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearSpans(object list)
		{
			((List<RankedItem>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearFrames(object list)
		{
			((List<SortKey>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearSegments(object list)
		{
			((List<ExtendedItem>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearMarkers(object list)
		{
			((List<TextItem>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearPointers(object list)
		{
			((List<RecentEntry>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearLabels(object list)
		{
			((List<Alert>)list).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ClearLookup(object table)
		{
			((Hashtable)table).Clear();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ResetResource(object record)
		{
			((RecordBase)record).Reset();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void FinalizeTarget(object target)
		{
			// C# code cannot call Finalize directly, so the method is looked up on object and
			// invoked on target through reflection.
			typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);
		}

		/// <summary>
		/// The enum's integer value indexes the per-Kind arrays Flags, Tops, Sizes and Scrolls, so
		/// a Kind must be within their lengths.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadKind(Kind kind)
		{
			return (int)kind;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Kind ReadCurrentKind()
		{
			return CurrentSlot;
		}

		/// <summary>
		/// The kind is ignored; every kind gets Forward.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static SegmentCursor GetCursor(Kind kind)
		{
			return SegmentCursor.Forward;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Kind KindFromIndex(int index)
		{
			return (Kind)index;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountKinds(object list)
		{
			return ((List<Kind>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Kind CloneKind(Kind kind)
		{
			return kind;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RemoveAtIndex(object list, int index)
		{
			((List<Kind>)list).RemoveAt(index);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetKindFlag(Kind kind, bool value)
		{
			// Stores 1 or 0 in the Kind's slot of the static Flags array, which is separate from
			// an item's Flags field.
			Flags[ReadKind(kind)] = value ? 1 : 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Kind GetKindCopy(Kind kind)
		{
			return kind;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Kind GetKindSlot(Kind kind)
		{
			return kind;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ushort ReadThumbnailWidth()
		{
			return ContactSettings.GetThumbnailWidth();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CeilingDivide(int value, int divisor)
		{
			// Passes straight through to NativeMethods.CeilingDivide.
			return NativeMethods.CeilingDivide(value, divisor);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountSegments(object list)
		{
			return ((List<ExtendedItem>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int RowsHeight(int rows)
		{
			// For example, 3 rows with a Lookups size of 20 give 60.
			return rows * GetKindSize(Kind.Lookups);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int HeaderHeight(SegmentCursor cursor)
		{
			// The cursor's numeric value scales the Header size, as RowHeight does for Lookups.
			return (int)cursor * GetKindSize(Kind.Header);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountSpans(object list)
		{
			return ((List<RankedItem>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadTop()
		{
			// CurrentSlot is the kind whose Tops and Scrolls entries these helpers read.
			return Tops[ReadKind(CurrentSlot)];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ResetScrolls()
		{
			// Sets every kind's scroll back to zero.
			Array.Clear(Scrolls, 0, Scrolls.Length);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ScrollBy(int delta)
		{
			// Only the current slot's scroll moves; ReadPosition and ReadIndex both return this
			// same value afterwards.
			Scrolls[ReadKind(CurrentSlot)] += delta;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int RowHeight(SegmentCursor cursor)
		{
			return (int)cursor * GetKindSize(Kind.Lookups);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadPosition()
		{
			return Scrolls[ReadKind(CurrentSlot)];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountMarkers(object list)
		{
			return ((List<TextItem>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetKindScroll(Kind kind)
		{
			return Scrolls[ReadKind(kind)];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadWidth()
		{
			// ReadWidth and ReadDepth forward to ComputeStartBound and ComputeEndBound, and
			// GetKindDepth to ReadValue.
			return ComputeStartBound();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadDepth()
		{
			return ComputeEndBound();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetKindDepth(Kind kind)
		{
			return ReadValue(kind);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadVisible()
		{
			return Visible;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetKindTop(Kind kind)
		{
			return Tops[ReadKind(kind)];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetKindSize(Kind kind)
		{
			return Sizes[ReadKind(kind)];
		}

		/// <summary>
		/// Zero gives false here and in IsNegative.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool IsPositive(int value)
		{
			return value > 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadIndex()
		{
			return Scrolls[ReadKind(CurrentSlot)];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool IsNegative(int value)
		{
			return value < 0;
		}
	}
}
