using System;
using System.Windows.Forms;

namespace App {
	internal partial class MainForm2 : Form {
		private void HandleMouseMove (object sender, MouseEventArgs e) {
			lock (SyncRoot) {
				if (!IsDragging)
					return;

				Indexer.Kind kind = CurrentKind ();
				switch (kind) {
				case Indexer.Kind.NodeList:
				case Indexer.Kind.LookupList:
				case Indexer.Kind.CustomView:
				case Indexer.Kind.GapList:
				case Indexer.Kind.SlotList: {
						BlockLocator.Advance (e.X, e.Y);
						int delta = BlockLocator.Offset;
						// A positive delta starts or continues Forward, or reverses a Backward
						// drag. A drag that has already reversed, or any other mode, is cancelled.
						// A zero delta leaves the mode unchanged.
						if (delta > 0) {
							switch (currentMode) {
							case PointerState.None:
							case PointerState.Forward:
								currentMode = PointerState.Forward;
								break;
							case PointerState.Backward:
							case PointerState.BackwardReversed:
								currentMode = PointerState.BackwardReversed;
								break;
							default:
								currentMode = PointerState.Cancelled;
								break;
							}
						} else if (delta < 0) {
							switch (currentMode) {
							// Only a GapList page may start a Backward drag. On every other list a
							// first move in this direction cancels the drag.
							case PointerState.None:
							case PointerState.Backward:
								if (Indexer.GetKindSlot (kind) == Indexer.Kind.GapList)
									currentMode = PointerState.Backward;
								else
									currentMode = PointerState.Cancelled;
								break;
							case PointerState.Forward:
							case PointerState.ForwardReversed:
								currentMode = PointerState.ForwardReversed;
								break;
							default:
								currentMode = PointerState.Cancelled;
								break;
							}
						}
						break;
					}
				case Indexer.Kind.RangeView:
					BlockLocator.Advance (e.X, e.Y);
					break;
				case Indexer.Kind.GroupIndex: {
						int barLeft = FontLayoutLoader.Placements [9, 0];
						int barWidth = FontLayoutLoader.Widths [9];
						// A touch on the letter bar jumps to the touched group's first entry and
						// remembers that group. A drag elsewhere cycles through entries of the
						// remembered group.
						if (e.X >= barLeft && barLeft + barWidth >= e.X) {
							for (int group = 0; group < Indexer.Groups.Count; group++) {
								if (Indexer.Groups [group].Rank > e.Y || e.Y > Indexer.Groups [group].Score)
									continue;
								if (SelectedItem != Indexer.Groups [group].Index) {
									SelectedItem = Indexer.Groups [group].Index;
									ClickCount = 0;
									ScrollTo (Indexer.Groups [group].Index);
									UpdateLayout ();
									Redraw (true);
								}
								FocusedIndex = group;
								break;
							}
							break;
						}

						if (Indexer.Groups.Count <= FocusedIndex)
							break;

						// The count is the number of scroll stops in the focused group. With
						// members, stop 0 is the group's first index and stops 1..n are its
						// members. Without members, the count is the gap to the next group's first
						// index, because the two +1 terms cancel. For example, FirstIndex 10 and a
						// next group at 15 give 5. The last group measures up to Lookups.Count.
						int count;
						if (Indexer.Groups [FocusedIndex].Codes.Count > 0) {
							count = Indexer.Groups [FocusedIndex].Codes.Count + 1;
						} else {
							if (Indexer.Groups.Count > FocusedIndex + 1)
								count = Indexer.Groups [FocusedIndex + 1].Index + 1;
							else
								count = Indexer.Lookups.Count + 1;
							count -= Indexer.Groups [FocusedIndex].Index + 1;
						}

						if (barLeft > barWidth)
							ScrollOffset = Math.Abs (barLeft - e.X);
						else
							ScrollOffset = Math.Abs (barWidth - e.X);

						// The width beside the bar is split evenly into count steps. For example,
						// a width of 240, a bar width of 40 and a count of 5 give 40 pixels per
						// step, so an offset of 90 becomes step 2.
						float scale = (float)(BoardRegion.Width - barWidth) / count;
						ScrollOffset = (int)(ScrollOffset / scale);
						// Without members the offset is added directly to FirstIndex, so it is
						// clamped to stay inside the group.
						if (Indexer.Groups [FocusedIndex].Codes.Count == 0 && ScrollOffset >= count)
							ScrollOffset = count - 1;

						// ClickCount shifts the start of the cycle. The modulo wraps past the last
						// stop back to the group's first index.
						int position = (ClickCount + ScrollOffset) % count;
						if (position == 0)
							ScrollTo (Indexer.Groups [FocusedIndex].Index);
						else if (Indexer.Groups [FocusedIndex].Codes.Count > 0)
							ScrollTo ((int)Indexer.Groups [FocusedIndex].Codes [position - 1]);
						else
							ScrollTo (Indexer.Groups [FocusedIndex].Index + position);
						UpdateLayout ();
						Redraw (true);
						break;
					}
				}
			}
		}

		private void HandleKeyDown (object sender, KeyEventArgs e) {
			lock (SyncRoot) {
				int step;
				if (e.KeyCode == Keys.Up) {
					Indexer.Kind kind = CurrentKind ();
					if (kind == Indexer.Kind.NodeList || kind == Indexer.Kind.LookupList || kind == Indexer.Kind.CustomView) {
						step = CharMetrics.Height * 2;
						// The step is clamped so the scroll position never passes the locator's
						// maximum.
						if (ScrollPosition () + step > BlockLocator.GetSpan ())
							step = BlockLocator.GetSpan () - ScrollPosition ();
						ScrollBy (step);
						Redraw (true);
					}
				}
				if (e.KeyCode == Keys.Down) {
					Indexer.Kind kind = CurrentKind ();
					if (kind == Indexer.Kind.NodeList || kind == Indexer.Kind.LookupList || kind == Indexer.Kind.CustomView) {
						step = -1 * CharMetrics.Height * 2;
						// The step is clamped so the scroll position never drops below the
						// locator's minimum.
						if (ScrollPosition () + step < BlockLocator.GetLimit ())
							step = BlockLocator.GetLimit () - ScrollPosition ();
						ScrollBy (step);
						Redraw (true);
					}
				}
				// The action key opens the selected contact's detail and Escape leaves it.
				if (e.KeyCode == Keys.Return && SelectedEntry () >= 0)
					ApplyMode (Indexer.Kind.CustomView);
				if (e.KeyCode == Keys.Escape && CurrentKind () == Indexer.Kind.CustomView)
					ApplyMode (Indexer.Kind.Contacts);
				BlockLocator.ResetRatio ();
			}
		}

		private static void DrawList (IntPtr handle, Indexer.Kind kind) {
			PrepareView (kind, false);
			UpdateLayout ();
			switch (kind) {
			case Indexer.Kind.NodeList:
				DrawItems (handle, kind, ref Indexer.Nodes);
				break;
			case Indexer.Kind.LookupList:
			case Indexer.Kind.GroupIndex:
				DrawTextRuns (handle, kind, ref Indexer.Lookups);
				break;
			case Indexer.Kind.CustomView:
				DrawCustom (handle);
				break;
			// These kinds draw to TargetHandle instead of the passed handle.
			case Indexer.Kind.RangeView:
				DrawItems (TargetHandle, kind, ref Indexer.Ranges);
				break;
			case Indexer.Kind.GapList:
				DrawItems (TargetHandle, kind, ref Indexer.Gaps);
				break;
			case Indexer.Kind.SlotList:
				DrawItems (TargetHandle, kind, ref Indexer.Slots);
				break;
			case Indexer.Kind.AlphaList:
				// The open menu is drawn beside the board and copied over the list, above the
				// bottom cell row.
				DrawMenuItems (Indexer.AlphaItems, ViewMode.Contacts);
				int top = BoundsSize.Height - CellRegion.Height - ItemSize.Height * Indexer.AlphaItems.Count;
				Canvas.DrawBitmap (handle, 0, top, BoardRegion.Width, ItemSize.Height * Indexer.AlphaItems.Count, TargetHandle, BoardRegion.Width, top, NativeGdi.RasterOp.SrcCopy);
				break;
			}
			// The lists drawn into the target are then shown from its first page.
			if (kind == Indexer.Kind.RangeView || kind == Indexer.Kind.GapList || kind == Indexer.Kind.SlotList)
				Canvas.DrawBitmap (handle, 0, KindTop (kind), BoardRegion.Width, VisibleHeight (), TargetHandle, 0, KindTop (kind), NativeGdi.RasterOp.SrcCopy);
		}

		private void HandleTimer (object sender, EventArgs e) {
			bool moving = BlockLocator.Ratio != 0f;
			switch (CurrentKind ()) {
			case Indexer.Kind.NodeList:
			case Indexer.Kind.LookupList:
			case Indexer.Kind.CustomView:
			case Indexer.Kind.RangeView:
			case Indexer.Kind.GapList:
			case Indexer.Kind.SlotList:
				// While the locator is moving, ticks are counted. After TickLimit ticks the motion
				// is forced to settle and the count restarts.
				if (moving) {
					SelectionStart++;
					if (SelectionStart >= TickLimit) {
						BlockLocator.ApplyRatio (0);
						BlockLocator.ResetRatio ();
						SelectionStart = 0;
					}
				}
				break;
			}
			// Runs on every tick for every page kind, whether or not anything is moving.
			BlockLocator.UpdateProgress ();
			Redraw (true);
		}

		private void ResetStyles () {
			// Both alternating node styles need at least two nodes.
			if (Indexer.Nodes.Count >= 2) {
				Indexer.Nodes [0].Text = SettingsLoader.NodeStyle;
				Indexer.Nodes [1].Text = SettingsLoader.AltNodeStyle;
			}
			if (Indexer.Ranges.Count >= 1)
				Indexer.Ranges [0].Text = SettingsLoader.RangeStyle;
		}

		private void LoadItems (IntPtr handle) {
			// Each of the Modulus slots gets its own canvas and a new strip allocator, so every
			// call adds Modulus entries to Strips.
			for (int i = 0; i < SlotAllocator.Modulus; i++) {
				handleTable [i] = CreateBitmapDc (ref regionTable [i], ref boundsList [i], handle, BoardRegion.Width, baseOffset + SlotAllocator.GlobalLevel);
				NativeGdi.SetBkMode (handleTable [i], 1);
				Strips.Add (new SlotAllocator ());
			}
		}

		private void Connect (bool reopen, bool probe) {
			int options = 0;
			try {
				switch (ContactSettings.SearchScopeSetting) {
				case ContactSettings.SearchScope.Auto:
				case ContactSettings.SearchScope.Enabled:
					if (Canvas.State != Canvas.ConnectionState.Standard) {
						Canvas.Close ();
						Canvas = new StandardConnection ();
					}
					if (reopen) {
						Canvas.Close ();
						// Option 256 is always set on reopen. 128 is added only when the scope is
						// explicitly Enabled.
						options = 256;
						if (ContactSettings.SearchScopeSetting == ContactSettings.SearchScope.Enabled)
							options |= 128;
						if (Canvas.Open (DeviceHandle, BoardRegion.Width, BoardRegion.Height, ViewScale, DisplaySurface.Win32Flags.None, options) != 0)
							throw new ApplicationException ();
					}
					// After a successful probe, Auto is stored as Enabled and the setting is
					// applied once.
					if (ContactSettings.SearchScopeSetting == ContactSettings.SearchScope.Auto && probe) {
						if (!TryOpenDevice ())
							throw new ApplicationException ();
						ContactSettings.SearchScopeSetting = ContactSettings.SearchScope.Enabled;
						ApplySetting (168);
					}
					break;
				default:
					if (Canvas == null || Canvas.State != Canvas.ConnectionState.Offline) {
						if (Canvas != null)
							Canvas.Close ();
						Canvas = new OfflineConnection ();
					}
					break;
				}
			} catch {
				Canvas.Close ();
				if (ContactSettings.SearchScopeSetting == ContactSettings.SearchScope.Auto)
					ContactSettings.SearchScopeSetting = ContactSettings.SearchScope.Disabled;
				if (Canvas.State != Canvas.ConnectionState.Offline)
					WindowHandle = NativeGdi.GetDC (DeviceHandle);
				Canvas = new OfflineConnection ();
			}
			Canvas.Window = WindowHandle;
		}

		private bool TryOpenDevice () {
			if (DisplaySurface.backSurface == IntPtr.Zero)
				return false;

			IntPtr surface = IntPtr.Zero;
			bool result;
			try {
				surface = DisplaySurface.LockSurface (DisplaySurface.backSurface);
				if (surface == IntPtr.Zero)
					return false;

				NativeMethods.BoundsRect bounds = new NativeMethods.BoundsRect (0, 0, BoardRegion.Width, BoardRegion.Height);
				RenderRegion (surface, ref bounds);
				DisplaySurface.UnlockSurface (DisplaySurface.backSurface, ref surface);
				if (Canvas.Present (0, 0, BoardRegion.Width, BoardRegion.Height) != 0)
					return false;

				long first = HighResTimer.GetTimestamp ();
				Canvas.Present (0, 0, 1, 1);
				first = HighResTimer.GetElapsedMicroseconds (HighResTimer.GetTimestamp (), first);

				long second = HighResTimer.GetTimestamp ();
				Canvas.Present (0, 0, 1, 1);
				second = HighResTimer.GetElapsedMicroseconds (HighResTimer.GetTimestamp (), second);

				// Returns true only when either 1x1 present takes 4000 or more elapsed units. The
				// full-size present above must also have returned 0.
				result = first >= 4000L || second >= 4000L;
			} catch {
				DisplaySurface.UnlockSurface (DisplaySurface.backSurface, ref surface);
				result = false;
			}
			return result;
		}

		// A touch starts a drag sample on the locator.
		private void HandleMouseDown (object sender, MouseEventArgs e) {
			lock (SyncRoot) {
				IsDragging = true;
				currentMode = PointerState.None;
				SelectionStart = 0;
				BlockLocator.Record (e.X, e.Y);
				// A touch on the letter bar jumps at once and scrubs while the finger moves.
				if (IsPointInColumn (e.X, e.Y)) {
					SetKind (Indexer.Kind.GroupIndex);
					HandleMouseMove (sender, e);
				}
			}
		}

		/// <summary>
		/// A drag ends in a fling. A tap goes to the hit tests: the open menu, the bottom
		/// cell row, the header band and its strips, then the rows of the list.
		/// </summary>
		private void HandleMouseUp (object sender, MouseEventArgs e) {
			lock (SyncRoot) {
				IsDragging = false;
				if (currentMode != PointerState.None) {
					BlockLocator.FlushPending ();
					// Without a fling, a list dragged past its end springs back.
					BlockLocator.ResetRatio ();
					return;
				}
				Indexer.Kind kind = CurrentKind ();
				if (kind >= Indexer.Kind.AlphaList && kind <= Indexer.Kind.ColumnList) {
					int item = IsOnMenu (e.X, e.Y) ? BlockLocator.Locate (e.X, e.Y) : -1;
					SetKind (LastKind);
					if (item >= 0)
						RunMenuCommand (item);
				} else if (kind == Indexer.Kind.GroupIndex) {
					SetKind (LastKind);
				} else if (IsOnBottomCells (e.X, e.Y)) {
					// The bottom cells, numbered from 1 as IsOnMenu numbers them: the first opens
					// the page's menu, the second the category list and the third the dial-prefix
					// list.
					int column = e.X / CellRegion.Width + 1;
					if (column == 1) {
						BuildHeaderRow ();
						SetKind (Indexer.Kind.AlphaList);
					} else if (column == 2 || column == 3)
						ApplyMode (column == 2 ? Indexer.Kind.NodeList : Indexer.Kind.RangeView);
				} else if (IsOnToolbarIcon (e.X, e.Y)) {
					// The toolbar icon turns to the next view: contacts, call log, recent list.
					ApplyMode (kind == Indexer.Kind.Contacts ? Indexer.Kind.SlotList : kind == Indexer.Kind.SlotList ? Indexer.Kind.GapList : Indexer.Kind.Contacts);
				} else if (CanMoveVertically (e.X, e.Y) || IsWithinBounds (e.X, e.Y)) {
					ResetDisplay ();
				} else if (kind == Indexer.Kind.NodeList || kind == Indexer.Kind.RangeView || kind == Indexer.Kind.GapList || kind == Indexer.Kind.SlotList) {
					PickRow (kind, e.X, e.Y);
				} else {
					int row = BlockLocator.Locate (e.X, e.Y);
					// A tap on the row already selected marks or unmarks its contact.
					if (row >= 0 && row == ActiveIndex && SelectedEntry () >= 0)
						MarkEntry (Indexer.Clauses [SelectedEntry ()]);
					SelectRow (row);
				}
				Redraw (true);
			}
		}

		// The contact list scrolls so that the row at index is at the top, or as far as it goes.
		private static void ScrollTo (int index) {
			Indexer.Scrolls [Indexer.ReadKind (Indexer.Kind.Lookups)] = Math.Max (KindTop (Indexer.Kind.Lookups) - Indexer.Lookups [index].Rank, BlockLocator.GetOffset (Indexer.Kind.Lookups));
		}

		private static void ScrollBy (int delta) {
			Indexer.Scrolls [Indexer.ReadKind (CurrentKind ())] += delta;
		}

		private static int ScrollPosition () {
			return Indexer.Scrolls [Indexer.ReadKind (CurrentKind ())];
		}

		// The detail rows of the selected contact from the scroll position down, drawn as DrawItems
		// draws a list: each row over the detail background tiled into its page strip
		// (LayoutSpans) with its text in the font LayoutSegments measured it with, the view below
		// the last row in background, then the strips to the window (RenderRuns). The name and
		// company rows (Title, Caption) share the header's span.
		private static void DrawCustom (IntPtr handle) {
			int offset = KindOffset (Indexer.Kind.CustomView);
			int limit = VisibleHeight ();
			int index;
			int slotIndex;
			int position = 0;
			SyncBlockWindow<ExtendedItem> (Indexer.Kind.CustomView, ref Indexer.Entries, offset, out index, out slotIndex, ref position);
			int y = position % SlotAllocator.GlobalLevel;
			int header = y;
			SlotAllocator slot = Strips [slotIndex];
			IntPtr hdc = handleTable [slot.Slot];
			while (position + offset < limit) {
				ExtendedItem row = index < Indexer.ItemCount (Indexer.Entries) ? Indexer.Entries [index++] : null;
				// A field item itself is not laid out (Rank -1), only its rows are.
				if (row != null && row.Rank < 0)
					continue;
				if (row != null && (row.Kind == ExtendedItem.CellKind.Title || row.Kind == ExtendedItem.CellKind.Caption)) {
					DrawDetailText (hdc, header, row.Details, row.Kind == ExtendedItem.CellKind.Title ? DetailTitleFont : DetailCaptionFont, row.Kind == ExtendedItem.CellKind.Title ? 11 : 12);
					continue;
				}
				int height = row != null ? row.Score - row.Rank + 1 : SpaceMetrics.Height;
				// A strip position below the previous row's end means the row starts in the next
				// strip; past the last strip the first one is used again.
				if (position % SlotAllocator.GlobalLevel < y) {
					slotIndex++;
					if (Indexer.ItemCount (Strips) <= slotIndex) {
						Strips.Add (new SlotAllocator (Strips [0].Slot));
						RemoveSlotAt (Strips, 0);
						slotIndex--;
					}
					slot = Strips [slotIndex];
					hdc = handleTable [slot.Slot];
				}
				y = header = position % SlotAllocator.GlobalLevel;
				LayoutSpans (position, y, height, slotIndex);
				if (row != null && row.Kind >= ExtendedItem.CellKind.GroupText && row.Kind <= ExtendedItem.CellKind.TextLine)
					DrawDetailText (hdc, y, row.Details, DetailTextFont, 14);
				if (slot.HeadIndex < 0) {
					slot.HeadIndex = y;
					slot.Anchor = position;
				}
				position += height;
				y += height;
				if (slot.TailIndex < y) {
					slot.TailIndex = y;
					slot.Cursor = position;
				}
			}
			RenderRuns (Indexer.Kind.CustomView, handle);
		}

		// A text of the detail at y of a page strip, in the font and layout slot it was measured with.
		private static void DrawDetailText (IntPtr hdc, int y, string text, IntPtr font, int slot) {
			NativeGdi.SelectObject (hdc, font);
			NativeGdi.SetTextAlign (hdc, FontLayoutLoader.Kinds [slot]);
			NativeGdi.SetTextColor (hdc, FontLayoutLoader.Outlines [slot].Value);
			NativeGdi.ExtTextOut (hdc, FontLayoutLoader.Baselines [slot], y + FontLayoutLoader.Placements [slot, 1], 4u, IntPtr.Zero, text, Indexer.TextLength (text), IntPtr.Zero);
		}

		private static void PrepareView (Indexer.Kind kind, bool redraw) {
			Indexer.UpdateState (kind);
		}

		private static void UpdateLayout () {
			Indexer.UpdateState (CurrentKind ());
		}

		/// <summary>
		/// Draws the list of the current page to the window; a full redraw draws the page around
		/// it first. Nothing is drawn before the strips exist.
		/// </summary>
		private static void Redraw (bool full) {
			if (RefreshSuspended || Indexer.ItemCount (Strips) == 0)
				return;
			if (full)
				RenderPage (CurrentKind (), true);
			DrawList (WindowHandle, CurrentKind ());
		}

		// The pinned setting is announced to the window.
		private void ApplySetting (ushort setting) {
			NativeMethods.PostMessageToWindow (DeviceHandle, setting, 0, 0);
		}

		// The area is filled with the skin background colour.
		private static void RenderRegion (IntPtr dc, ref NativeMethods.BoundsRect bounds) {
			IntPtr brush = NativeGdi.CreateSolidBrush (FontLayoutLoader.Background);
			NativeGdi.FillRect (dc, ref bounds, brush);
			NativeGdi.DeleteObject (brush);
		}
	}
}
