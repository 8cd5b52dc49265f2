/*
 * Turns a press on the list board into a drag, a value step or a redraw, and runs two background
 * loops that keep the board moving. OnMouseDown holds syncRoot and does nothing unless the board
 * is Idle. It then routes the press by where it landed: the step record, the title bar, the bottom
 * bar, a list still in motion, or a row whose status picks the action. UpdateLoop redraws while
 * IsActive holds, and WorkerLoop calls RunMainLoop while workerRunning holds. Each loop checks its
 * flag under syncRoot before a tick, so clearing the flag ends that thread after its current tick.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Dialogs
{
	internal partial class MainForm : Form
	{
		private void UpdateLoop()
		{
			long start = ReadTimer(Stopwatch);
			// GetRefreshDelay's 300 times 100 gives an interval of 30000 timer units.
			long interval = GetRefreshDelay() * 100;
			while (true)
			{
				// When IsActive is false the wait is skipped, and the locked check below returns
				// at once.
				if (IsActive)
				{
					long elapsed = ElapsedSince(Stopwatch, ReadTimer(Stopwatch), start);
					if (elapsed < interval)
					{
						long remaining = interval - elapsed;
						// The wait gets finer near the deadline. For example, with 26000 elapsed,
						// 4000 remain, so it sleeps 1 ms; under 3000 it spins with no sleep.
						if (remaining > 5000L)
						{
							Thread.Sleep(3);
						}
						else if (remaining > 3000L)
						{
							Thread.Sleep(1);
						}
						continue;
					}
				}
				// Start is reset before the tick, so the interval runs from tick start to tick
				// start.
				start = ReadTimer(Stopwatch);
				lock (syncRoot)
				{
					if (!IsActive)
					{
						return;
					}
					HandleRefreshTick(null, null);
				}
				Thread.Sleep(0);
			}
		}

		/// <summary>
		/// With false, this clears workerRunning and returns whether it had been set. With true, it
		/// starts WorkerLoop unless it already runs, and returns true.
		/// </summary>
		private bool RunAnimationWorker(bool restart)
		{
			if (!restart)
			{
				bool wasRunning = workerRunning;
				workerRunning = false;
				return wasRunning;
			}
			if (workerRunning)
			{
				return true;
			}
			// The redraw loop is told to stop before the animation worker starts.
			RunRedrawWorker(false);
			workerRunning = true;
			Thread thread = new Thread(new ThreadStart(WorkerLoop));
			thread.Priority = ThreadPriority.Highest;
			thread.Start();
			return true;
		}

		private void WorkerLoop()
		{
			// Counting from 1, every sixth pass sleeps 1 ms; the others only yield with Sleep(0).
			uint counter = 1u;
			elapsedTicks = 0L;
			while (true)
			{
				lock (syncRoot)
				{
					if (!workerRunning)
					{
						return;
					}
					// IsRunning is set before RunMainLoop and read after the lock, so the pacing
					// applies only if it is still true then.
					IsRunning = true;
					RunMainLoop();
				}
				if (IsRunning)
				{
					if (counter % 6u == 0u)
					{
						Thread.Sleep(1);
					}
					counter++;
				}
				Thread.Sleep(0);
			}
		}

		private void HandleActivated(object sender, EventArgs e)
		{
			lock (syncRoot)
			{
				HideInputPanelButton();
			}
			// Restarts the worker only if it was running when deactivation stopped it.
			if (resumeWorker)
			{
				resumeWorker = false;
				RunAnimationWorker(true);
			}
		}

		private void HandleDeactivate(object sender, EventArgs e)
		{
			// Keeps whether the worker was running, for HandleActivated.
			resumeWorker = RunAnimationWorker(false);
			RunRedrawWorker(false);
		}

		private void OnMouseDown(object sender, MouseEventArgs e)
		{
			lock (syncRoot)
			{
				SetPointer(CurrentSession, e.X, e.Y);
				ItemIndex = 0;
				// The command is read before SetScroll stops the list, so it still reflects a
				// flick that was under way.
				Board.BoardCommand command = GetCommand(CurrentSession);
				Board.BoardMode mode = GetMode(CurrentSession);
				// A press outside Idle mode only records the pointer.
				if (mode != Board.BoardMode.Idle)
				{
					return;
				}
				IsPressed = true;
				SetScroll(CurrentSession, 0);
				if (TryStepRecord(e.X, e.Y))
				{
					RunAnimationWorker(false);
					PaintStatusBar(ActionKind.Commit);
					UpdateLayout();
					InvalidateBoard(CurrentSession);
					RedrawBoard();
					SetMode(CurrentSession, Board.BoardMode.Ready);
					return;
				}
				if (IsOnTitleBar(e.X, e.Y))
				{
					RunAnimationWorker(false);
					InvalidateBoard(CurrentSession);
					RedrawBoard();
					RedrawBoard();
					SetMode(CurrentSession, Board.BoardMode.Ready);
					return;
				}
				if (IsOnBottomBar(e.X, e.Y))
				{
					HandleBottomBarTap(e.X, e.Y);
					return;
				}
				// A press that stopped a moving list starts the redraw loop and ends there, with
				// no row hit-test.
				if (command != Board.BoardCommand.None)
				{
					RunRedrawWorker(true);
					return;
				}
				selectedIndex = HitTest(CurrentSession, e.X, e.Y);
				if (selectedIndex < 0)
				{
					RunRedrawWorker(true);
					return;
				}
				// The hit row's SortKey selects the record actually used, so key can differ from
				// selectedIndex.
				int key = (int)Board.Items[selectedIndex].SortKey;
				SortableRecord record = Board.Items[key];
				switch (record.Status)
				{
				case SortableRecord.RecordStatus.Draggable:
					// A draggable row starts a drag only from its toggle track, with e.X as the
					// origin; elsewhere the selection is cleared.
					if (IsOnToggleTrack(e.X, e.Y))
					{
						dragDelta = 0;
						dragOrigin = e.X;
						SetMode(CurrentSession, Board.BoardMode.Dragging);
					}
					else
					{
						selectedIndex = -1;
					}
					// A drag changes the mode away from Idle, so the tap set by HitTest survives.
					// A press off the track stays Idle and loses it.
					CancelTapInMode(CurrentSession, Board.BoardMode.Idle);
					DrawGroup(key);
					RunRedrawWorker(true);
					return;
				case SortableRecord.RecordStatus.Choice:
				case SortableRecord.RecordStatus.Slider:
					ScrollRecord(e, key, record);
					return;
				default:
					RedrawBoard();
					RunRedrawWorker(true);
					return;
				}
			}
		}

		private void ScrollRecord(MouseEventArgs e, int key, SortableRecord record)
		{
			int x = 0;
			// The text row lies below the title bar, shifted by entry 14 of MapLoader.TileCoords.
			int top = ClientSize2.Height + MapLoader.TileCoords[14, 1];
			DragPhase phase = ComputeZone(e.X, e.Y);
			switch (phase)
			{
			case DragPhase.None:
			case DragPhase.Tap:
				selectedIndex = -1;
				RunRedrawWorker(true);
				break;
			case DragPhase.Forward:
			case DragPhase.Backward:
				// The ScrollbarHandle image is copied into two adjacent tiles, clearing them
				// before the old and new values are drawn.
				NativeGdi.BitBlt(windowHandle, x, ClientSize2.Height, TileSize.Width, TileSize.Height, ScrollbarHandle, 0, 0, NativeGdi.RasterOp.SrcCopy);
				x += TileSize.Width;
				NativeGdi.BitBlt(windowHandle, x, ClientSize2.Height, TileSize.Width, TileSize.Height, ScrollbarHandle, 0, 0, NativeGdi.RasterOp.SrcCopy);
				string label;
				if (phase == DragPhase.Forward)
				{
					// Forward stops at Scale and backward at Offset. At the limit nothing changes
					// except that the redraw loop starts.
					if (record.Depth >= record.Scale)
					{
						RunRedrawWorker(true);
						break;
					}
					// With a 40-pixel tile, forward draws the old value at x 20 and the new one at
					// 60. Backward draws the old value at 60 and the new one at 20, then starts
					// ScrollPosition at one tile width.
					x = TileSize.Width / 2;
					DrawItemText(windowHandle, key, record.Depth, x, top, record.Status);
					record.Depth++;
					label = GetRecordLabel(record);
					x += TileSize.Width;
					DrawItemText(windowHandle, key, record.Depth, x, top, record.Status);
					SetMode(CurrentSession, Board.BoardMode.ScrollingForward);
					ScrollPosition = 0;
				}
				else
				{
					if (record.Depth <= record.Offset)
					{
						RunRedrawWorker(true);
						break;
					}
					x = TileSize.Width / 2 + TileSize.Width;
					DrawItemText(windowHandle, key, record.Depth, x, top, record.Status);
					record.Depth--;
					label = GetRecordLabel(record);
					x -= TileSize.Width;
					DrawItemText(windowHandle, key, record.Depth, x, top, record.Status);
					SetMode(CurrentSession, Board.BoardMode.ScrollingBack);
					ScrollPosition = TileSize.Width;
				}
				// Codes are emptied and rebuilt from the new label, and record.Width is updated
				// through the ref.
				ClearList(record.Codes);
				Board.RenderLabel(windowHandle, ref record.Codes, label, ValueFont, MapLoader.TileWidths[14], ref record.Width, false);
				ApplySetting(key, false);
				RunAnimationWorker(true);
				break;
			}
			// After a value step the mode is a scrolling one, so the tap stands. The other paths
			// leave the board Idle and cancel the tap.
			CancelTapInMode(CurrentSession, Board.BoardMode.Idle);
		}

		private static string GetRecordLabel(SortableRecord record)
		{
			if (record.Status != SortableRecord.RecordStatus.Choice)
			{
				// For a record that is not a Choice, Depth / Limit is cached in Names[0]; for
				// example, Depth 3 and Limit 4 give "0.75". A Choice record uses Depth as an index
				// into Names.
				record.Names[0] = ((double)record.Depth / (double)record.Limit).ToString();
				return record.Names[0];
			}
			return record.Names[record.Depth];
		}

		private string GetLocalizedText(string name)
		{
			return CombineText(SettingsLoader.SortOrder, Resources2.StringTable.Text2(25292), name);
		}

		// Timer units (microseconds) between two redraws while the pointer is down, in hundreds.
		private static long GetRefreshDelay()
		{
			return 300;
		}

		private void HandleRefreshTick(object sender, EventArgs e)
		{
			lock (syncRoot)
			{
				RedrawBoard();
			}
		}

		/// <summary>
		/// With true starts the redraw worker unless it runs; with false it ends after its current
		/// tick.
		/// </summary>
		private void RunRedrawWorker(bool run)
		{
			if (run && !IsActive)
			{
				IsActive = true;
				// IsActive is set before the thread starts, so the loop's first check passes.
				new Thread(new ThreadStart(UpdateLoop)).Start();
				return;
			}
			IsActive = run;
		}

		private static void SetPointer(Board board, int x, int y)
		{
			board.SetPointer(x, y);
		}

		private static Board.BoardCommand GetCommand(Board board)
		{
			// A nonzero DeltaY or momentum means the list is still moving, which is reported as
			// Stop.
			if (board.DeltaY != 0 || board.Momentum != 0)
			{
				return Board.BoardCommand.Stop;
			}
			return Board.BoardCommand.None;
		}

		private static Board.BoardMode GetMode(Board board)
		{
			return board.Mode;
		}

		private static void SetMode(Board board, Board.BoardMode mode)
		{
			board.Mode = mode;
		}

		// A press that left the board in the given mode was taken by the row's control, so its
		// release is no tap.
		private static void CancelTapInMode(Board board, Board.BoardMode mode)
		{
			if (board.Mode == mode)
			{
				board.IsTap = false;
			}
		}

		// The list's flick speed; 0 stops it.
		private static void SetScroll(Board board, int speed)
		{
			board.DeltaY = speed;
			board.ResetMomentum();
		}

		/// <summary>
		/// Back to the top of the list; in Records mode the list is first rebuilt for the record
		/// now shown.
		/// </summary>
		private static void InvalidateBoard(Board board)
		{
			if (ActiveMode == EditState.Records)
			{
				ShowCurrentEntry();
			}
			board.Reset();
		}

		private static bool IsOnTitleBar(int x, int y)
		{
			// Everything above ClientSize2.Height counts as the title bar, and x is not used.
			return y < ClientSize2.Height;
		}

		/// <summary>
		/// The index of the shown row under the point, or -1. Only a press on a row can be a tap.
		/// </summary>
		private static int HitTest(Board board, int x, int y)
		{
			// Converts screen y into list coordinates; for example, y 150, a bar height of 50 and
			// ScrollPosition -30 give 130. Rows match on the half-open span Top to Top plus row
			// height, and the first visible match wins.
			int offset = y - ClientSize2.Height - board.ScrollPosition;
			for (int i = 0; i < Board.Items.Count; i++)
			{
				SortableRecord item = Board.Items[i];
				if (!item.IsHidden && offset >= item.Top && offset < item.Top + GetRowHeight())
				{
					board.IsTap = true;
					return i;
				}
			}
			return -1;
		}

		private static void DrawGroup(int key)
		{
			DrawRows(key);
		}
	}
}
