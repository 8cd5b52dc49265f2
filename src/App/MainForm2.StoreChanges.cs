/*
 * Applies contact-store notifications to the sorted clause list and its row lookups, then runs the
 * token sequence that moves the selection and redraws the form. ProcessEntries checks readiness,
 * stops the timer and rebuilds the contact table. It then either refreshes the whole view or
 * replays each queued ContactChanges entry through ApplyOperation, and finishes in
 * AdvanceSequence. ApplyOperation keeps Indexer.Clauses, the marked PendingCount, CategoryIndex
 * and the selection consistent, where ActiveIndex is a row in Lookups and selectedIndex is an item
 * id. AdvanceSequence dispatches the peeked token through DispatchToken, turns redrawing back on
 * and may open a modal view.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace App
{
	internal partial class MainForm2 : Form
	{
		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ApplyOperation(PhoneStatusWindow.NotificationEvent notification, int itemId)
		{
			// The check against selectedIndex treats it as an item id, not a row. For deletions
			// wasSelected is set further down, from the row lookup.
			bool wasSelected = false;
			int itemIndex = 0;
			int clauseIndex;
			int lookupIndex;
			SortKey clause;

			// Deleted items are gone from the store, so their store index is not looked up. For
			// creations and changes, a negative index or any exception from the lookup drops the
			// notification.
			if (notification != PhoneStatusWindow.NotificationEvent.ItemDeletedLocal
				&& notification != PhoneStatusWindow.NotificationEvent.ItemDeletedRemote)
			{
				try
				{
					itemIndex = PhoneStatusWindow.IPOutlookItemCollection_GetIndex(PhoneStatusWindow.OutlookRootHandle, itemId);

					if (itemIndex < 0)
					{
						return;
					}

					if (selectedIndex == itemId)
					{
						wasSelected = true;
					}
				}
				catch
				{
					return;
				}
			}

			switch (notification)
			{
			case PhoneStatusWindow.NotificationEvent.ItemCreatedLocal:
			case PhoneStatusWindow.NotificationEvent.ItemCreatedRemote:
				// The new clause stores the item's store index as Priority and is appended, so its
				// index is the count minus one; with 5 clauses after the add, clauseIndex is 4.
				clause = new SortKey();
				clause.Priority = itemIndex;
				Indexer.Clauses.Add(clause);

				clauseIndex = Indexer.ItemCount(Indexer.Clauses) - 1;
				CategoryIndex = UpdateCursor(CategoryIndex, clauseIndex, itemIndex, itemId, Indexer.ContactChange.Added);

				// Relayout can move the selected row, so the selection is found again by id:
				// through a lookup row first, otherwise by the clause whose Revision matches.
				if (selectedIndex != 0)
				{
					ActiveIndex = BlockLocator.IndexOfLink(selectedIndex);
					SelectEntry(ActiveIndex >= 0 ? Indexer.Lookups[ActiveIndex].Index : MapIndex(selectedIndex));
				}

				return;

			case PhoneStatusWindow.NotificationEvent.ItemDeletedLocal:
			case PhoneStatusWindow.NotificationEvent.ItemDeletedRemote:
				// The clause is reached through the item's row when it has one, and that row being
				// the active one marks it as selected. Otherwise it is found by Revision, and
				// unknown ids are dropped.
				lookupIndex = BlockLocator.IndexOfLink(itemId);

				if (lookupIndex >= 0)
				{
					wasSelected = lookupIndex == ActiveIndex;
					clauseIndex = Indexer.Lookups[lookupIndex].Index;
				}
				else
				{
					clauseIndex = MapIndex(itemId);

					if (clauseIndex < 0)
					{
						return;
					}
				}

				clause = Indexer.Clauses[clauseIndex];
				// The store index saved at creation is what UpdateCursor gets, since the deleted
				// item can no longer be looked up.
				itemIndex = clause.Priority;

				// A marked clause is unmarked first. When the marked count drops to zero or below,
				// it is pinned at 0 and the header row is rebuilt.
				if (clause.IsEnabled)
				{
					DetachItem(clause);

					if (PendingCount <= 0)
					{
						PendingCount = 0;
						UpdateItems(true);
					}
				}

				CategoryIndex = UpdateCursor(CategoryIndex, clauseIndex, itemIndex, itemId, Indexer.ContactChange.Removed);

				// Deleting the selected row moves the selection to the next data row rather than
				// re-finding an id that no longer exists.
				if (wasSelected)
				{
					HandleKind(Indexer.Kind.Next);
					return;
				}

				if (selectedIndex != 0)
				{
					ActiveIndex = BlockLocator.IndexOfLink(selectedIndex);
					SelectEntry(ActiveIndex >= 0 ? Indexer.Lookups[ActiveIndex].Index : MapIndex(selectedIndex));
				}

				return;

			case PhoneStatusWindow.NotificationEvent.ItemChangedLocal:
			case PhoneStatusWindow.NotificationEvent.ItemChangedRemote:
				// A selected item uses the current index; any other is mapped from its id, and one
				// that the list cannot place is dropped.
				clauseIndex = wasSelected ? SelectedEntry() : MapIndex(itemId);

				if (clauseIndex < 0)
				{
					return;
				}

				clause = Indexer.Clauses[clauseIndex];

				if (clause.IsEnabled)
				{
					DetachItem(clause);

					if (PendingCount <= 0)
					{
						PendingCount = 0;
						UpdateItems(true);
					}
				}

				// Unlike the delete path, itemIndex here is the current store index read at the
				// top.
				CategoryIndex = UpdateCursor(CategoryIndex, clauseIndex, itemIndex, itemId, Indexer.ContactChange.Changed);

				if (selectedIndex != 0)
				{
					ActiveIndex = BlockLocator.IndexOfLink(selectedIndex);

					// IndexOfLink may miss, so a negative result falls back to MapIndex to pick
					// the row.
					if (ActiveIndex >= 0)
					{
						SelectEntry(Indexer.Lookups[ActiveIndex].Index);
					}
					else
					{
						SelectEntry(MapIndex(selectedIndex));
					}
				}

				return;
			}
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private void AdvanceSequence(bool force, Indexer.Kind kind)
		{
			// When not forced, or when Indexer.Flag is set, only Indexer.Process runs with mode
			// None, and no token is dispatched.
			if (!force || Indexer.GetFlag(ref Indexer.Flag))
			{
				Indexer.Process(RecordBase.Mode2.None);
				return;
			}

			PrepareKind(kind);
			DispatchToken(kind);

			// Pending changes are consumed once. While loading they start the sync thread;
			// otherwise they only set IsBusy.
			if (HasChanges)
			{
				HasChanges = false;

				if (IsLoading)
				{
					StartSyncThread(true);
				}
				else
				{
					IsBusy = true;
				}
			}

			// Redrawing is turned back on before the next token is read, so a Dialog token opens
			// the view with drawing enabled.
			isPrimed = true;
			PrimeInput();

			if (ReadToken(true) == Indexer.Kind.Dialog)
			{
				RunGuardedSection();
			}
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private Indexer.Kind ReadToken(bool wait)
		{
			Indexer.Kind kind;

			// Modifier kinds (Modifier0 to Modifier7) are never returned. Without wait, a single
			// non-modifier ReadKind result is returned at once; otherwise ReadKindOrDefault is
			// polled until it gives a non-modifier kind.
			if (!wait)
			{
				kind = ReadKind();

				if (kind < Indexer.Kind.Modifier0 || kind > Indexer.Kind.Modifier7)
				{
					return kind;
				}
			}

			while (true)
			{
				kind = ReadKindOrDefault(Indexer.Kind.Empty);

				if (kind < Indexer.Kind.Modifier0 || kind > Indexer.Kind.Modifier7)
				{
					return kind;
				}
			}
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Indexer.Kind FindToken(int position)
		{
			// Returns the kind at the zero-based position, counting only kinds in First..State or
			// Input..Redraw. The ReadKind result is tested first, then Kinds[0], Kinds[1] and so
			// on. For example, with position 1, ReadKind giving First, Kinds[0] a modifier and
			// Kinds[1] Next, the loop breaks at index 2 and returns Next. Running past
			// GetKindLimit gives End.
			Indexer.Kind kind = ReadKind();
			int counted = 0;
			int index = 0;

			while (index <= GetKindLimit(Indexer.Kinds))
			{
				if ((kind >= Indexer.Kind.First && kind <= Indexer.Kind.State)
					|| (kind >= Indexer.Kind.Input && kind <= Indexer.Kind.Redraw))
				{
					if (counted == position)
					{
						break;
					}

					counted++;
				}

				kind = Indexer.Kinds[index];
				index++;
			}

			if (index <= GetKindLimit(Indexer.Kinds))
			{
				return kind;
			}

			return Indexer.Kind.End;
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ProcessEntries(object state)
		{
			SetThreadPriority(ThreadPriority.Highest);

			// Without IsReady the timer is only stopped. Otherwise ResolveKind must also confirm
			// Ready before any work is done.
			if (!Indexer.GetFlag(ref Indexer.IsReady))
			{
				StopTimer();
				return;
			}

			StopTimer();

			if (ResolveKind(Indexer.Kind.Ready) != Indexer.Kind.Ready)
			{
				return;
			}

			// The first token is peeked before Indexer.Flag is cleared, and is handed to
			// AdvanceSequence.
			Indexer.Kind kind = PeekKind(0);
			Indexer.SetFlag(ref Indexer.Flag, false);

			RebuildContactTable();
			SetLayoutActive(true);
			Indexer.Process(ContactSettings.DisplayModeSetting);

			// With no queued changes the view is rebuilt at BelowNormal priority, and its success
			// decides whether AdvanceSequence dispatches the token.
			if (Indexer.ItemCount(ContactChanges) <= 0)
			{
				bool refreshed = RefreshViewWithPriority(true, true, ThreadPriority.BelowNormal);
				AdvanceSequence(refreshed, kind);
				return;
			}

			int index = 0;

			// Finds the first queued change that is not a creation. If every change is a creation,
			// redrawing is suspended while they are applied, and PrimeInput turns it back on.
			// [Created, Created] suspends; [Created, Deleted] does not.
			while (index < Indexer.ItemCount(ContactChanges)
				&& (ContactChanges[index].Provider == PhoneStatusWindow.NotificationEvent.ItemCreatedLocal
				|| ContactChanges[index].Provider == PhoneStatusWindow.NotificationEvent.ItemCreatedRemote))
			{
				index++;
			}

			if (index >= Indexer.ItemCount(ContactChanges))
			{
				SetRedraw(false, true);
			}

			// Changes are applied in queue order, with Generation as the item id. The queue is
			// then cleared and the sequence is forced.
			for (index = 0; index < Indexer.ItemCount(ContactChanges); index++)
			{
				ApplyOperation(ContactChanges[index].Provider, ContactChanges[index].Generation);
			}

			ClearItems(ContactChanges);
			AdvanceSequence(true, kind);
			SetThreadPriority(ThreadPriority.Highest);
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RunGuardedSection()
		{
			// An unfocused form with the primary flag On shows no dialog. DispatchToken applies
			// the same test and then only re-finds the selection.
			if (!IsFocused && ContactSettings.GetPrimaryFlag64() == ContactSettings.Toggle.On)
			{
				return;
			}

			NativeGdi.UShortPair bounds = new NativeGdi.UShortPair(0, 0);
			NativeGdi.NativeSize size = new NativeGdi.NativeSize(0, 0);
			// The modal view gets empty bounds and size, and is disposed in finally even if
			// showing it throws.
			MainForm dialog = new MainForm(true, MainForm.ViewMode.Full, "", ref bounds, ref size);

			try
			{
				ShowView(dialog);
				CloseView(dialog);
			}
			finally
			{
				if (dialog != null)
				{
					dialog.Dispose();
				}
			}
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DispatchToken(Indexer.Kind kind)
		{
			if (!IsFocused && ContactSettings.GetPrimaryFlag64() == ContactSettings.Toggle.On)
			{
				MoveSelection();
				return;
			}

			switch (kind)
			{
			case Indexer.Kind.Redraw:
				RefreshDisplay();
				return;

			case Indexer.Kind.Repeat:
				// Repeat acts on the following token. Its value is ActiveIndex taken before any
				// move. For Select, HandleKind runs, the list is drawn, and then the row at that
				// saved index is selected.
				kind = PeekKind(1);
				int value = GetKindValue(kind);

				if (kind == Indexer.Kind.Select)
				{
					HandleKind(kind);
				}

				DrawList(TargetHandle, kind);

				if (kind == Indexer.Kind.Select)
				{
					ApplyKind(kind, value);
				}

				return;

			case Indexer.Kind.First:
			case Indexer.Kind.Previous:
			case Indexer.Kind.Next:
			case Indexer.Kind.Select:
			case Indexer.Kind.PageUp:
			case Indexer.Kind.PageDown:
				// Navigation tokens first re-find the selection by id; NotifyChange then moves it.
				MoveSelection();
				NotifyChange(kind);
				return;

			case Indexer.Kind.Input:
			case Indexer.Kind.InputAlt:
				DrawList(TargetHandle, PeekKind(1));
				return;

			case Indexer.Kind.Refresh:
				RefreshTables();
				return;

			case Indexer.Kind.Buffers:
				UpdateBuffers();
				return;

			case Indexer.Kind.Reload:
				ReloadTables();
				return;

			case Indexer.Kind.Reset:
				ResetDisplay();
				return;

			case Indexer.Kind.State:
				ApplyState();
				return;

			case Indexer.Kind.Bars:
				RefreshBars();
				return;

			default:
				return;
			}
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private void MoveSelection()
		{
			// Runs only when an entry is selected. If re-finding by id fails, the earlier active
			// row is reused, clamped to the last row (previous 7 with 5 rows gives 4). Otherwise
			// row 0 is used, or clause 0 when there are no rows.
			if (SelectedEntry() < 0)
			{
				return;
			}

			int previous = ActiveIndex;
			ActiveIndex = BlockLocator.IndexOfLink(selectedIndex);

			if (ActiveIndex >= 0)
			{
				SelectEntry(Indexer.Lookups[ActiveIndex].Index);
			}
			else
			{
				SelectEntry(MapIndex(selectedIndex));
			}

			if (SelectedEntry() < 0)
			{
				if (Indexer.ItemCount(Indexer.Lookups) > 0)
				{
					if (previous < 0)
					{
						ActiveIndex = 0;
					}
					else
					{
						ActiveIndex = previous;

						if (ActiveIndex >= Indexer.ItemCount(Indexer.Lookups))
						{
							ActiveIndex = Indexer.ItemCount(Indexer.Lookups) - 1;
						}
					}

					SelectEntry(Indexer.Lookups[ActiveIndex].Index);
				}
				else if (Indexer.ItemCount(Indexer.Clauses) > 0)
				{
					SelectEntry(0);
				}
			}

			if (SelectedEntry() >= 0)
			{
				SelectRow(ActiveIndex);
				return;
			}

			// With nothing selectable, the entry segments are cleared and the entries state is
			// refreshed.
			Indexer.ClearSegments(Indexer.Entries);
			RefreshEntries(Indexer.Entries);
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		private void NotifyChange(Indexer.Kind kind)
		{
			// The order is layout, header row, move via HandleKind, list draw, then redraw.
			BeginNotify();
			CommitState();
			NotifyKind(true, kind);
			PostKind(WindowHandle, kind);
			UpdateKind(kind, true);
		}


		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// While refresh is suspended, the background is painted and IsActive is cleared.
			// Otherwise it is painted only when IsActive is set or the client width differs from
			// BoundsSize, for example after a resize.
			if (RefreshSuspended)
			{
				IsActive = false;
				PaintBackgroundBase(this, e);
				return;
			}

			if (IsActive || BoundsSize.Width != GetClientSize(this).Width)
			{
				PaintBackgroundBase(this, e);
			}
		}
		#endregion Methods

		/// <summary>
		/// The clause of the contact with the item id, or -1.
		/// </summary>
		private static int MapIndex(int itemId)
		{
			// Clauses are matched on Revision; Priority holds the store index instead.
			return Indexer.Clauses.FindIndex(key => key.Revision == itemId);
		}

		/// <summary>
		/// Brings one clause in line with the store after a change (Indexer.UpdateClause) and lays
		/// out the rows again; the node index comes back as BuildLookups leaves it.
		/// </summary>
		private static ushort UpdateCursor(ushort node, int clauseIndex, int storeIndex, int itemId, Indexer.ContactChange change)
		{
			BlockLocator.UpdateClause(clauseIndex, storeIndex, change);
			return LayoutLookups(node);
		}

		// A marked clause is unmarked and leaves the marked count.
		private static void DetachItem(SortKey clause)
		{
			clause.IsEnabled = false;
			PendingCount--;
		}

		private void UpdateItems(bool force)
		{
			BuildHeaderRow();
		}

		// The navigation tokens move the selected and marked row past the header rows; Select
		// keeps it.
		private static void HandleKind(Indexer.Kind kind)
		{
			// For example: rows 10, ActiveIndex 8, lineCount 5, PageDown gives 13, which is
			// clamped to 9. If row 9 is a header, a step of +1 would leave the list, so the step
			// flips to -1 and lands on 8.
			int rows = Indexer.ItemCount(Indexer.Lookups);
			switch (kind)
			{
			case Indexer.Kind.First:
				ActiveIndex = 0;
				break;
			case Indexer.Kind.Previous:
				ActiveIndex--;
				break;
			case Indexer.Kind.Next:
				ActiveIndex++;
				break;
			case Indexer.Kind.PageUp:
				ActiveIndex -= lineCount;
				break;
			case Indexer.Kind.PageDown:
				ActiveIndex += lineCount;
				break;
			}
			// With no rows, the clamp gives 0 and nothing is selected.
			ActiveIndex = Math.Max(0, Math.Min(ActiveIndex, rows - 1));
			int step = kind == Indexer.Kind.Previous || kind == Indexer.Kind.PageUp ? -1 : 1;
			// At an end of the list a header is passed over the other way.
			while (rows > 0 && Indexer.Lookups[ActiveIndex].Owner <= EntryKind.Header)
			{
				step = ActiveIndex + step < 0 || ActiveIndex + step >= rows ? -step : step;
				ActiveIndex += step;
			}
			if (rows > 0)
			{
				// ActivateRow may change the index, and the selection takes the clause of the
				// final row.
				ActiveIndex = ActivateRow(BlockLocator, ActiveIndex);
				SelectEntry(Indexer.Lookups[ActiveIndex].Index);
			}
		}

		private static int GetKindValue(Indexer.Kind kind)
		{
			return ActiveIndex;
		}

		private void ApplyKind(Indexer.Kind kind, int value)
		{
			SelectRow(value);
		}

		private void BeginNotify()
		{
			UpdateLayout();
		}

		private void CommitState()
		{
			BuildHeaderRow();
		}

		private static void NotifyKind(bool move, Indexer.Kind kind)
		{
			if (move)
			{
				HandleKind(kind);
			}
		}

		private static void PostKind(IntPtr handle, Indexer.Kind kind)
		{
			DrawList(handle, CurrentKind());
		}

		private static void UpdateKind(Indexer.Kind kind, bool redraw)
		{
			Redraw(redraw);
		}

		// The sequence is done: redrawing is on again.
		private static void PrimeInput()
		{
			RefreshSuspended = false;
		}

		private void SetLayoutActive(bool active)
		{
			IsActive = active;
		}

		private bool RefreshViewWithPriority(bool reloadContacts, bool applySettings, ThreadPriority priority)
		{
			// The caller's priority is restored afterwards. The result is true unless hasFailed
			// was set.
			ThreadPriority previous = SetThreadPriority(priority);
			RunPipeline(reloadContacts, applySettings);
			SetThreadPriority(previous);
			return !hasFailed;
		}

		private static void SetRedraw(bool redraw, bool force)
		{
			RefreshSuspended = !redraw;
		}

		private static void RefreshDisplay()
		{
			Redraw(true);
		}

		private void RefreshTables()
		{
			RunPipeline(false, false);
		}

		private void UpdateBuffers()
		{
			LoadSkin(false, false);
		}

		private void ReloadTables()
		{
			RunPipeline(true, true);
		}

		private static void ResetDisplay()
		{
			// Reset zeroes every scroll position before the redraw.
			Array.Clear(Indexer.Scrolls, 0, Indexer.Scrolls.Length);
			Redraw(true);
		}

		private void ApplyState()
		{
			UpdateView();
		}

		private void RefreshBars()
		{
			BuildHeaderRow();
		}

		private static void RefreshEntries(List<ExtendedItem> entries)
		{
			Indexer.UpdateState(Indexer.Kind.Entries);
		}

		private static void ShowView(MainForm dialog)
		{
			dialog.ShowDialog();
		}

		private static void CloseView(MainForm dialog)
		{
			dialog.Close();
		}

		private void PaintBackgroundBase(Form form, PaintEventArgs e)
		{
			base.OnPaintBackground(e);
		}

		private static System.Drawing.Size GetClientSize(Form form)
		{
			return form.ClientSize;
		}
	}
}
