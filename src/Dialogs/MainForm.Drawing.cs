/*
 * Loads skin images into GDI memory device contexts, builds the transparency masks and fonts the
 * drawing needs, and paints the list rows, title bar and bottom bar. Rows are drawn off screen and
 * then blitted to the form. Values are stepped through with a sliding animation driven by
 * RunMainLoop. LowerItemValue draws the old and new value side by side into the window bitmap, and
 * RunMainLoop moves ScrollPosition across that strip frame by frame. Every loader checks and sets
 * the shared HasError flag, so after the first failure the later loaders return zero handles
 * instead of drawing. The memory DCs they return pair with a previous-object handle that
 * ReleaseHandles later puts back before deleting.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Dialogs
{
	internal partial class MainForm : Form
	{
		/// <summary>
		/// Lowers the value of the selected item's group head, the record found through the item's
		/// SortKey, by one step of the backward slide. The caller passes a step that counts the
		/// repeats while the button is held. From the 10th repeat the value drops by 10, and from
		/// the 20th by 50, clamped at Offset. For example, Depth 100, Offset 95 and step 12 give
		/// 90, which is then raised to 95. Nothing is drawn when Depth already sits at Offset.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LowerItemValue(nint hdc, ushort step)
		{
			int recordIndex = (int)Board.Items[selectedIndex].SortKey;
			SortableRecord record = Board.Items[recordIndex];
			if (record.Depth <= record.Offset)
			{
				ScrollPosition = 0;
				return;
			}
			// The strip is two tiles wide, below the title area: the old value goes in the right
			// tile (x is 1.5 tile widths) and the new value in the left one (x is half a tile
			// width).
			int x = 0;
			int y = ClientSize2.Height + GetOffset(MapLoader.TileCoords, 14, 1);
			NativeGdi.BitBlt(hdc, x, ClientSize2.Height, TileSize.Width, TileSize.Height, ScrollbarHandle, 0, 0, NativeGdi.RasterOp.SrcCopy);
			x += TileSize.Width;
			NativeGdi.BitBlt(hdc, x, ClientSize2.Height, TileSize.Width, TileSize.Height, ScrollbarHandle, 0, 0, NativeGdi.RasterOp.SrcCopy);
			x = TileSize.Width / 2 + TileSize.Width;
			DrawItemText(hdc, recordIndex, record.Depth, x, y, record.Status);
			if (step >= 20)
			{
				record.Depth -= 50;
			}
			else if (step >= 10)
			{
				record.Depth -= 10;
			}
			else
			{
				record.Depth--;
			}
			if (record.Depth < record.Offset)
			{
				record.Depth = record.Offset;
			}
			string text;
			if (record.Status == SortableRecord.RecordStatus.TextList)
			{
				text = record.Names[record.Depth];
			}
			else
			{
				// Non-list values are shown as the ratio Depth / Limit, cached in Names[0]. For
				// example, Depth 30 and Limit 60 give "0.5".
				double value = (double)record.Depth / (double)record.Limit;
				record.Names[0] = value.ToString();
				text = record.Names[0];
			}
			x -= TileSize.Width;
			DrawItemText(hdc, recordIndex, record.Depth, x, y, record.Status);
			// Starting at one full tile width shows the right tile with the old value. The
			// ScrollBackward case then lowers ScrollPosition toward 0 to uncover the new value.
			ScrollPosition = TileSize.Width;
			// Codes is cleared and refilled by RenderLabel with the new text's measurement.
			// DrawValueText later uses Codes[0] to cap how many characters it draws.
			ClearList(record.Codes);
			Board.RenderLabel(hdc, ref record.Codes, text, ValueFont, MapLoader.TileWidths[14], ref record.Width, false);
		}

		/// <summary>
		/// Advances one animation frame: it waits for the frame time, steps the list, then handles
		/// the current board mode. In the scroll modes, ScrollPosition moves by ScrollStep until it
		/// passes a tile edge. At that edge, a held button starts another value step, and a
		/// released button ends the animation, applies the setting and returns to Idle.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RunMainLoop()
		{
			RefreshBoard(CurrentSession);
			Board.BoardMode mode = GetMode(CurrentSession);
			if (mode == Board.BoardMode.Idle)
			{
				RedrawBoard();
				// The worker stops only once the list is still and IsPressed is clear.
				if (IsPressed || GetBoardState(CurrentSession) != 0)
				{
					return;
				}
				RunAnimationWorker(false);
				EnterIdle();
				return;
			}
			switch (mode)
			{
			case Board.BoardMode.ScrollForward:
			{
				// With no selection there is nothing to animate, so the worker is stopped and the
				// board goes back to Idle.
				if (selectedIndex < 0)
				{
					RunAnimationWorker(false);
					SetMode(CurrentSession, Board.BoardMode.Idle);
					RedrawBoard();
					return;
				}
				int recordKey = (int)Board.Items[selectedIndex].SortKey;
				ScrollPosition += ScrollStep;
				if (ScrollPosition > TileSize.Width)
				{
					if (IsPressed)
					{
						// FrameCounter counts the repeated steps of one press, and it goes back to
						// 0 once the button is released. Its value sets the size of the next step.
						FrameCounter++;
						AdvanceItemValue(windowHandle, FrameCounter);
					}
					else
					{
						FrameCounter = 0;
						RunAnimationWorker(false);
						SetMode(CurrentSession, Board.BoardMode.Idle);
						// The value is only applied once the slide has finished and the button is
						// up, not on each intermediate step.
						ApplySetting(recordKey, true);
					}
				}
				DrawGroup(recordKey);
				RedrawBoard();
				break;
			}
			case Board.BoardMode.ScrollBackward:
			{
				if (selectedIndex < 0)
				{
					RunAnimationWorker(false);
					SetMode(CurrentSession, Board.BoardMode.Idle);
					RedrawBoard();
					return;
				}
				int recordKey = (int)Board.Items[selectedIndex].SortKey;
				ScrollPosition -= ScrollStep;
				if (ScrollPosition < 0)
				{
					if (IsPressed)
					{
						FrameCounter++;
						// LowerItemValue resets ScrollPosition to one tile width, so the next
						// frames slide the following step in.
						LowerItemValue(windowHandle, FrameCounter);
					}
					else
					{
						FrameCounter = 0;
						RunAnimationWorker(false);
						SetMode(CurrentSession, Board.BoardMode.Idle);
						ApplySetting(recordKey, true);
					}
				}
				DrawGroup(recordKey);
				RedrawBoard();
				break;
			}
			}
		}

		/// <summary>
		/// Loads a skin image at its own size, with no narrowing.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private nint LoadBitmap(ref nint previousObject, ref NativeGdi.NativeSize size, nint hdc, string fileName)
		{
			return LoadBitmapScaled(ref previousObject, ref size, hdc, fileName, false);
		}

		/// <summary>
		/// Returns a memory DC holding the image, scaled. The DC's original object is stored in
		/// previousObject, so ReleaseHandles can put it back later. The image file comes from the
		/// skin folder. If the file is missing, a built-in image is used when the file name matches
		/// one of the known keys. Otherwise a message is shown, HasError is set and zero is
		/// returned. Any exception also ends in HasError and zero.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private nint LoadBitmapScaled(ref nint previousObject, ref NativeGdi.NativeSize size, nint hdc, string fileName, bool narrow)
		{
			nint result;
			try
			{
				if (HasError)
				{
					return IntPtr.Zero;
				}
				Bitmap bitmap = null;
				// The path is built from the skin file's directory, a separator string from the
				// table, and the file name.
				string path = ConcatText(GetFolder(SettingsManager.SkinFilePath), Resources2.StringTable.Text2(25822), fileName);
				NativeGdi.NativeSize imageSize = default(NativeGdi.NativeSize);
				nint bitmapHandle;
				if (!FileExists(path))
				{
					string imageName = GetImageKey(fileName);
					bool matched = false;
					if (imageName != null)
					{
						matched = true;
						if (imageName == Resources2.StringTable.Text2(25828))
						{
							bitmap = GetEmbeddedImage0();
						}
						else if (imageName == Resources2.StringTable.Text2(25856))
						{
							bitmap = GetEmbeddedImage1();
						}
						else if (imageName == Resources2.StringTable.Text2(25898))
						{
							bitmap = GetEmbeddedImage2();
						}
						else if (imageName == Resources2.StringTable.Text2(25944))
						{
							bitmap = GetEmbeddedImage3();
						}
						else if (imageName == Resources2.StringTable.Text2(25992))
						{
							bitmap = GetEmbeddedImage4();
						}
						else if (imageName == Resources2.StringTable.Text2(26024))
						{
							bitmap = GetEmbeddedImage5();
						}
						else if (imageName == Resources2.StringTable.Text2(26076))
						{
							bitmap = GetEmbeddedImage6();
						}
						else
						{
							matched = false;
						}
					}
					if (!matched)
					{
						ShowMessage(ConcatText(path, Resources2.StringTable.Text2(26128)), Resources2.StringTable.Text2(26150), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
						HasError = true;
						return IntPtr.Zero;
					}
				}
				if (bitmap == null)
				{
					bitmap = new Bitmap(path);
					try
					{
						if (bitmap == null)
						{
							ShowMessage(ConcatText(path, Resources2.StringTable.Text2(26164)), Resources2.StringTable.Text2(26202), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
							HasError = true;
							return IntPtr.Zero;
						}
						bitmapHandle = GetBitmapHandle(bitmap);
						imageSize.SetDimensions(GetImageWidth(bitmap), GetImageHeight(bitmap));
						// A narrow image keeps five sixths of its width. For example, 480 becomes
						// 400, which the StretchBlt below squeezes into.
						if (narrow)
						{
							size.SetDimensions(imageSize.Width * 5 / 6, imageSize.Height);
						}
						else
						{
							size.SetDimensions(imageSize.Width, imageSize.Height);
						}
					}
					finally
					{
						if (bitmap != null)
						{
							// GetHbitmap made an independent GDI bitmap, so the Bitmap can be
							// disposed here while bitmapHandle stays usable.
							DisposeObject(bitmap);
						}
					}
				}
				else
				{
					bitmapHandle = GetBitmapHandle(bitmap);
					imageSize.SetDimensions(GetImageWidth(bitmap), GetImageHeight(bitmap));
					// Built-in images are scaled to the form width: full size from 480 up, two
					// thirds from 320 up, otherwise half. For example, a 90x60 image at width 400
					// becomes 60x40.
					if (ClientSize.Width >= 480)
					{
						size.SetDimensions(imageSize.Width, imageSize.Height);
					}
					else if (ClientSize.Width >= 320)
					{
						size.SetDimensions((int)RoundValue(imageSize.Width * 320.0 / 480.0), (int)RoundValue(imageSize.Height * 320.0 / 480.0));
					}
					else
					{
						size.SetDimensions(imageSize.Width / 2, imageSize.Height / 2);
					}
					DisposeObject(bitmap);
				}
				nint sourceDc = NativeGdi.CreateCompatibleDC(hdc);
				// bitmapHandle now holds the DC's original object. This lets ReleaseHandles select
				// it back, which frees the HBITMAP for deletion.
				bitmapHandle = NativeGdi.SelectObject(sourceDc, bitmapHandle);
				nint targetDc = NativeGdi.CreateCompatibleDC(hdc);
				// previousObject ends up holding the target DC's original object, not the new
				// bitmap.
				previousObject = NativeGdi.CreateCompatibleBitmap(hdc, size.Width, size.Height);
				previousObject = NativeGdi.SelectObject(targetDc, previousObject);
				// Only the width is compared. When it matches, the copy is 1:1. Otherwise the
				// whole image is stretched into size.
				if (size.Width == imageSize.Width)
				{
					NativeGdi.BitBlt(targetDc, 0, 0, size.Width, size.Height, sourceDc, 0, 0, NativeGdi.RasterOp.SrcCopy);
				}
				else
				{
					NativeGdi.StretchBlt(targetDc, 0, 0, size.Width, size.Height, sourceDc, 0, 0, imageSize.Width, imageSize.Height, NativeGdi.RasterOp.SrcCopy);
				}
				// Frees the source DC and the loaded HBITMAP. If DeviceHandle is nonzero, it is
				// also selected into that DC, deleted and zeroed.
				ReleaseHandles(ref sourceDc, ref bitmapHandle, ref DeviceHandle);
				result = targetDc;
			}
			catch
			{
				ShowMessage(Resources2.StringTable.Text2(26216), Resources2.StringTable.Text2(26250), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				HasError = true;
				result = IntPtr.Zero;
			}
			return result;
		}

		/// <summary>
		/// Creates a blank memory DC of the given size with a new compatible bitmap selected in. No
		/// image content is copied. previousObject receives the DC's original object, and size is
		/// set to width by height.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private nint ResizeBitmap(ref nint previousObject, ref NativeGdi.NativeSize size, nint hdc, int width, int height)
		{
			nint result;
			try
			{
				if (HasError)
				{
					return IntPtr.Zero;
				}
				previousObject = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
				size.Width = width;
				size.Height = height;
				nint dc = NativeGdi.CreateCompatibleDC(hdc);
				previousObject = NativeGdi.SelectObject(dc, previousObject);
				result = dc;
			}
			catch
			{
				ShowMessage(Resources2.StringTable.Text2(26272), Resources2.StringTable.Text2(26306), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				HasError = true;
				result = IntPtr.Zero;
			}
			return result;
		}

		/// <summary>
		/// Stacks the top image above the bottom image in a new DC. The new DC is topSize.Width
		/// wide and as tall as both images together. For example, 100x30 over 80x20 gives 100x50,
		/// with the lower strip filled only 80 pixels wide. The old top DC and its bitmap are
		/// released, and topPrevious and topSize are updated for the new DC. The caller must use
		/// the returned DC in place of topDc. bottomDc is left untouched.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private nint CompositeTile(nint topDc, ref nint topPrevious, ref NativeGdi.NativeSize topSize, nint hdc, nint bottomDc, NativeGdi.NativeSize bottomSize)
		{
			nint result;
			try
			{
				if (HasError)
				{
					return IntPtr.Zero;
				}
				int width = topSize.Width;
				int height = topSize.Height + bottomSize.Height;
				nint bitmap = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
				nint dc = NativeGdi.CreateCompatibleDC(hdc);
				bitmap = NativeGdi.SelectObject(dc, bitmap);
				NativeGdi.BitBlt(dc, 0, 0, topSize.Width, topSize.Height, topDc, 0, 0, NativeGdi.RasterOp.SrcCopy);
				NativeGdi.BitBlt(dc, 0, topSize.Height, bottomSize.Width, bottomSize.Height, bottomDc, 0, 0, NativeGdi.RasterOp.SrcCopy);
				ReleaseHandles(ref topDc, ref topPrevious, ref DeviceHandle);
				topPrevious = bitmap;
				topSize.SetDimensions(width, height);
				result = dc;
			}
			catch
			{
				ShowError(Resources2.StringTable.Text2(26328));
				HasError = true;
				result = IntPtr.Zero;
			}
			return result;
		}

		/// <summary>
		/// Builds a colour mask for DrawMasked from sourceDc, treating transparentColor as
		/// see-through. It also blackens the transparent pixels of sourceDc in place. The returned
		/// DC has previousObject set to its original object.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private nint BuildPattern(ref nint previousObject, nint hdc, nint sourceDc, NativeGdi.NativeSize size, NativeGdi.ColorRef transparentColor)
		{
			if (HasError)
			{
				return IntPtr.Zero;
			}
			nint maskDc = NativeGdi.CreateCompatibleDC(hdc);
			nint maskObject = NativeGdi.CreateBitmap(size.Width, size.Height, 1u, 1u, IntPtr.Zero);
			maskObject = NativeGdi.SelectObject(maskDc, maskObject);
			nint result;
			try
			{
				NativeGdi.ColorRef oldColor = new NativeGdi.ColorRef(0, 0, 0);
				// In a colour-to-monochrome blit, pixels matching the source's background colour
				// become white and the rest become black. NotSrcCopy inverts this, so transparent
				// pixels end up 0. The old background colour is restored right after.
				oldColor.Value = NativeGdi.SetBkColor(sourceDc, transparentColor.Value);
				NativeGdi.BitBlt(maskDc, 0, 0, size.Width, size.Height, sourceDc, 0, 0, NativeGdi.RasterOp.NotSrcCopy);
				NativeGdi.SetBkColor(sourceDc, oldColor.Value);
				nint dc = NativeGdi.CreateCompatibleDC(hdc);
				previousObject = NativeGdi.CreateCompatibleBitmap(hdc, size.Width, size.Height);
				previousObject = NativeGdi.SelectObject(dc, previousObject);
				// With the DCs' default black text and white background, ANDing the mask in turns
				// the transparent pixels of the source black. The inverted copy into dc is white
				// where the image is transparent and black where it is opaque.
				NativeGdi.BitBlt(sourceDc, 0, 0, size.Width, size.Height, maskDc, 0, 0, NativeGdi.RasterOp.SrcAnd);
				NativeGdi.BitBlt(dc, 0, 0, size.Width, size.Height, maskDc, 0, 0, NativeGdi.RasterOp.NotSrcCopy);
				// Selecting the original object back returns the one-bit mask bitmap, which is
				// then deleted along with its DC. The catch path does the same cleanup.
				NativeGdi.DeleteObject(NativeGdi.SelectObject(maskDc, maskObject));
				NativeGdi.DeleteDC(maskDc);
				result = dc;
			}
			catch
			{
				ShowMessage(Resources2.StringTable.Text2(26362), Resources2.StringTable.Text2(26396), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				HasError = true;
				NativeGdi.DeleteObject(NativeGdi.SelectObject(maskDc, maskObject));
				NativeGdi.DeleteDC(maskDc);
				result = IntPtr.Zero;
			}
			return result;
		}

		/// <summary>
		/// Returns a GDI font handle for the family, size and style. The handle comes from a
		/// temporary Font, which is disposed afterwards because ToHfont's handle is independent of
		/// it. Failures show a message, set HasError and return zero.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private nint CreateFontHandle(string familyName, int size, FontStyle style)
		{
			nint result;
			try
			{
				if (HasError)
				{
					return IntPtr.Zero;
				}
				Font font = new Font(familyName, size, style);
				try
				{
					if (font == null)
					{
						ShowMessage(ConcatText(familyName, Resources2.StringTable.Text2(26418)), Resources2.StringTable.Text2(26452), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
						HasError = true;
						return IntPtr.Zero;
					}
					result = ToFontHandle(font);
				}
				finally
				{
					if (font != null)
					{
						DisposeObject(font);
					}
				}
			}
			catch
			{
				ShowMessage(Resources2.StringTable.Text2(26466), Resources2.StringTable.Text2(26500), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				HasError = true;
				result = IntPtr.Zero;
			}
			return result;
		}

		/// <summary>
		/// Returns a new GDI font handle for an existing Font. The Font itself is not disposed. A
		/// null font or an exception sets HasError and returns zero.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private nint GetFontHandle(Font font)
		{
			nint result;
			try
			{
				if (HasError)
				{
					return IntPtr.Zero;
				}
				if (font == null)
				{
					ShowMessage(Resources2.StringTable.Text2(26522), Resources2.StringTable.Text2(26564), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
					HasError = true;
					return IntPtr.Zero;
				}
				result = ToFontHandle(font);
			}
			catch
			{
				ShowMessage(Resources2.StringTable.Text2(26578), Resources2.StringTable.Text2(26612), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				HasError = true;
				result = IntPtr.Zero;
			}
			return result;
		}

		/// <summary>
		/// Undoes a loader's setup in a fixed order. Each handle is selected back into the DC and
		/// whatever that displaces is deleted. This is needed because GDI cannot delete an object
		/// still selected into a DC. The DC is deleted last. Handles are zeroed as they go, so a
		/// second call does nothing.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ReleaseHandles(ref nint dc, ref nint previousObject, ref nint extraObject)
		{
			if (extraObject != IntPtr.Zero)
			{
				NativeGdi.DeleteObject(NativeGdi.SelectObject(dc, extraObject));
				extraObject = IntPtr.Zero;
			}
			if (previousObject != IntPtr.Zero)
			{
				NativeGdi.DeleteObject(NativeGdi.SelectObject(dc, previousObject));
				previousObject = IntPtr.Zero;
			}
			if (dc != IntPtr.Zero)
			{
				NativeGdi.DeleteDC(dc);
				dc = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Deletes one GDI object and zeroes the reference, so a repeated call does nothing.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ReleaseHandle(ref nint handle)
		{
			if (handle != IntPtr.Zero)
			{
				NativeGdi.DeleteObject(handle);
				handle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// A negative key makes DrawRows repaint the backdrop and every visible row.
		/// </summary>
		private static void RedrawBoard()
		{
			DrawRows(-1);
		}

		/// <summary>
		/// Draws the rows of the group headed by key, or the list's background and all its rows
		/// when key is negative, to the screen. Each row is first drawn into a slot bitmap.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void DrawRows(int key)
		{
			int rowHeight = GetRowHeight();
			int top = ClientSize2.Height;
			int bottom = top + CurrentSession.Height;
			// The backdrop is tiled downward in steps of ActiveSurface.Height, and the last tile
			// is cut at the bottom of the list area.
			for (int y = top; key < 0 && y < bottom; y += ActiveSurface.Height)
			{
				NativeGdi.BitBlt(Canvas.TargetHandle, 0, y, ActiveSurface.Width, Math.Min(ActiveSurface.Height, bottom - y), BackdropBitmap, 0, 0, NativeGdi.RasterOp.SrcCopy);
			}
			for (int i = 0; i < Board.Items.Count; i++)
			{
				SortableRecord item = Board.Items[i];
				int y = top + CurrentSession.ScrollPosition + item.Top;
				// A row is skipped when it is hidden, outside the requested group, or lies
				// entirely above top or at or below bottom.
				if (item.IsHidden || (key >= 0 && item.SortKey != key) || y + rowHeight <= top || y >= bottom)
				{
					continue;
				}
				// Rows share the slot bitmaps round robin. Each row is fully drawn and copied out
				// before the next row that uses its slot.
				int slot = i % ItemList.Count;
				nint hdc = ImageHandles[ItemList[slot].Slot];
				DrawTileRow(item.Top, 0, rowHeight, slot);
				DrawRow(hdc, i, rowHeight);
				int skip = Math.Max(0, top - y);
				NativeGdi.BitBlt(Canvas.TargetHandle, 0, y + skip, ClientSize.Width, Math.Min(rowHeight, bottom - y) - skip, hdc, 0, skip, NativeGdi.RasterOp.SrcCopy);
			}
		}

		/// <summary>
		/// Draws one row into a slot bitmap: its card, its label and its value. Choices and numbers
		/// show the value in a tile between two arrows, toggles their state, other rows their text.
		/// The selected group uses the highlight card.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void DrawRow(nint hdc, int index, int rowHeight)
		{
			SortableRecord item = Board.Items[index];
			// A row counts as active when it belongs to the same group as the selected item, so
			// every row of that group uses the highlight card.
			bool active = selectedIndex >= 0 && selectedIndex < Board.Items.Count && Board.Items[selectedIndex].SortKey == item.SortKey;
			int left = MapLoader.TileOffsets[14, 0];
			int right = left + Clock.Width - Padding;
			// The tile is centred vertically. For example, rowHeight 60 and a 40-high tile give
			// cellTop 10.
			int cellTop = (rowHeight - TileSize.Height) / 2;
			int textTop = cellTop + MapLoader.TileCoords[14, 1];
			string label = item.Label;
			if (active)
			{
				DrawMasked(hdc, left, 0, HighlightHandle, PaletteHandle, SecondarySize);
			}
			else
			{
				DrawMasked(hdc, left, 0, BorderHandle, TrailHandle, Clock);
			}
			switch (item.Status)
			{
			case SortableRecord.RecordStatus.Choice:
			case SortableRecord.RecordStatus.Numeric:
				// The value controls are laid out from the right edge leftward: the ThumbHandle
				// image, then the value tile, then the TooltipHandle image.
				right -= borderBounds.Width;
				NativeGdi.BitBlt(hdc, right, cellTop, borderBounds.Width, borderBounds.Height, ThumbHandle, 0, 0, NativeGdi.RasterOp.SrcCopy);
				right -= TileSize.Width;
				// While a value steps, the tile shows the strip of old and new value that
				// ScrollRecord drew in the window bitmap, from ScrollPosition on.
				if (active && CurrentSession.Mode >= Board.BoardMode.ScrollingForward)
				{
					NativeGdi.BitBlt(hdc, right, cellTop, TileSize.Width, TileSize.Height, windowHandle, ScrollPosition, ClientSize2.Height, NativeGdi.RasterOp.SrcCopy);
				}
				else
				{
					NativeGdi.BitBlt(hdc, right, cellTop, TileSize.Width, TileSize.Height, ScrollbarHandle, 0, 0, NativeGdi.RasterOp.SrcCopy);
					DrawValueText(hdc, item, right + TileSize.Width / 2, textTop, 0);
				}
				right -= marginBounds.Width;
				NativeGdi.BitBlt(hdc, right, cellTop, marginBounds.Width, marginBounds.Height, TooltipHandle, 0, 0, NativeGdi.RasterOp.SrcCopy);
				break;
			case SortableRecord.RecordStatus.Toggle:
				// A toggle being dragged shows its state moved by the drag.
				DrawValueText(hdc, item, right - currentPosition.Width / 2, textTop, active && CurrentSession.Mode == Board.BoardMode.Dragging ? dragDelta : 0);
				break;
			default:
				// Rows without a value control show the text in Names[0] instead of their label.
				label = item.Names[0];
				break;
			}
			DrawText(hdc, GutterHandle, MapLoader.PrimaryColors[13], 0, left + Padding, MapLoader.TileCoords[13, 1], label, label.Length);
		}

		// The part of the value that fits its tile, measured when the board was shown, centred.
		private static void DrawValueText(nint hdc, SortableRecord item, int x, int y, int shift)
		{
			string text = GetValueText(item);
			DrawText(hdc, ValueFont, activeStyle, 6, x + shift, y, text, Math.Min(item.Codes[0], text.Length));
		}

		/// <summary>
		/// The font, alignment and colour stay selected in hdc after the call. count limits how
		/// many characters of text are drawn.
		/// </summary>
		private static void DrawText(nint hdc, nint font, NativeGdi.ColorRef color, int align, int x, int y, string text, int count)
		{
			NativeGdi.SelectObject(hdc, font);
			NativeGdi.SetTextAlign(hdc, align);
			NativeGdi.SetTextColor(hdc, color.Value);
			NativeGdi.ExtTextOut(hdc, x, y, 0u, IntPtr.Zero, text, count, IntPtr.Zero);
		}

		// Draws an image through the mask BuildPattern made for it, so its transparent pixels keep
		// what is below.
		private static void DrawMasked(nint hdc, int x, int y, nint image, nint mask, NativeGdi.NativeSize size)
		{
			// The mask blacks out the opaque area and keeps the background where the mask is
			// white. ORing the image then adds its pixels, whose transparent parts are black and
			// so change nothing.
			NativeGdi.BitBlt(hdc, x, y, size.Width, size.Height, mask, 0, 0, NativeGdi.RasterOp.SrcAnd);
			NativeGdi.BitBlt(hdc, x, y, size.Width, size.Height, image, 0, 0, NativeGdi.RasterOp.SourcePaint);
		}

		/// <summary>
		/// Draws the title bar with the caption, in Records mode with the buttons that page
		/// through the records, and copies it to the screen.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void UpdateScreen()
		{
			// The title bar is composed in the window bitmap first and reaches the screen in one
			// copy at the end.
			NativeGdi.BitBlt(windowHandle, 0, 0, ClientSize2.Width, ClientSize2.Height, FrameBitmap, 0, 0, NativeGdi.RasterOp.SrcCopy);
			if (ActiveMode == EditState.Records)
			{
				DrawMasked(windowHandle, MapLoader.TileOffsets[1, 0], MapLoader.TileOffsets[1, 1], ShadowBitmap, AccentBitmap, ToolbarSize);
				DrawMasked(windowHandle, MapLoader.TileCoords[2, 0], 0, HighlightBitmap, MutedBitmap, FooterSize);
			}
			DrawText(windowHandle, DefaultFont, MapLoader.PrimaryColors[0], MapLoader.TileKinds[0], MapLoader.TileCenters[0], MapLoader.TileCoords[0, 1], CaptionText, CaptionText.Length);
			NativeGdi.BitBlt(Canvas.TargetHandle, 0, 0, ClientSize2.Width, ClientSize2.Height, windowHandle, 0, 0, NativeGdi.RasterOp.SrcCopy);
		}

		/// <summary>
		/// Shows the bottom bar image for the action below the list: None, Save, Back and Reset have
		/// the first four images, Commit, Refresh and Done the last three.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void PaintStatusBar(ActionKind kind)
		{
			nint[] bars = new nint[] { LabelBitmap, TitleBitmap, BorderBitmap, HoverBitmap, PressedBitmap, DisabledBitmap, DialogHandle };
			int y = ClientSize2.Height + CurrentSession.Height;
			// Kinds up to Reset index the array by their own value, later kinds by their value
			// minus 2. For example, a kind valued 6 picks the fifth image, PressedBitmap.
			nint bar = bars[kind <= ActionKind.Reset ? (int)kind : (int)kind - 2];
			// The bar sits just below the list area and is drawn into the window bitmap before
			// that strip is copied to the screen.
			NativeGdi.BitBlt(windowHandle, 0, y, BottomMargin.Width, BottomMargin.Height, bar, 0, 0, NativeGdi.RasterOp.SrcCopy);
			NativeGdi.BitBlt(Canvas.TargetHandle, 0, y, BottomMargin.Width, BottomMargin.Height, windowHandle, 0, y, NativeGdi.RasterOp.SrcCopy);
		}

		// Nonzero while the list still moves.
		private static int GetBoardState(Board board)
		{
			if (board.DeltaY != 0 || board.Momentum != 0)
			{
				return 1;
			}
			return 0;
		}

		private static void EnterIdle()
		{
			IsRunning = false;
		}

		/// <summary>
		/// Moves the list by the 20 ms frames passed since the last move; elapsedTicks holds the
		/// timer reading of that move, 0 when timing starts again. A pass waits for its frame, as
		/// presenting one does, so a value slides over as many frames as it takes steps.
		/// </summary>
		private static void RefreshBoard(Board board)
		{
			// On the first frame, elapsedTicks is set to now, so the wait below lasts a full
			// frame.
			long now = ReadTimer(Stopwatch);
			if (elapsedTicks == 0L)
			{
				elapsedTicks = now;
			}
			// The loop sleeps in 1 ms steps until at least 20000 timer units have passed, so Step
			// receives at least 1.
			for (; ElapsedSince(Stopwatch, now, elapsedTicks) < 20000L; now = ReadTimer(Stopwatch))
			{
				System.Threading.Thread.Sleep(1);
			}
			// Only whole frames count. For example, 45000 units give Step(2), and the 5000 left
			// over are dropped because elapsedTicks moves to now.
			board.Step((int)(ElapsedSince(Stopwatch, now, elapsedTicks) / 20000L));
			elapsedTicks = now;
		}

		private static string ConcatText(params object[] parts)
		{
			return string.Concat(parts);
		}

		private static string GetFolder(string path)
		{
			return Path.GetDirectoryName(path);
		}

		private static bool FileExists(string path)
		{
			return File.Exists(path);
		}

		// A built-in image is known by its file name without extension.
		private static string GetImageKey(string fileName)
		{
			return Path.GetFileNameWithoutExtension(fileName);
		}

		/// <summary>
		/// Each resource is named by the same table string that LoadBitmapScaled compares the image
		/// key against.
		/// </summary>
		private static Bitmap GetEmbeddedImage0()
		{
			return new Bitmap(typeof(MainForm).Assembly.GetManifestResourceStream(Resources2.StringTable.Text2(25828)));
		}

		private static Bitmap GetEmbeddedImage1()
		{
			return new Bitmap(typeof(MainForm).Assembly.GetManifestResourceStream(Resources2.StringTable.Text2(25856)));
		}

		private static Bitmap GetEmbeddedImage2()
		{
			return new Bitmap(typeof(MainForm).Assembly.GetManifestResourceStream(Resources2.StringTable.Text2(25898)));
		}

		private static Bitmap GetEmbeddedImage3()
		{
			return new Bitmap(typeof(MainForm).Assembly.GetManifestResourceStream(Resources2.StringTable.Text2(25944)));
		}

		private static Bitmap GetEmbeddedImage4()
		{
			return new Bitmap(typeof(MainForm).Assembly.GetManifestResourceStream(Resources2.StringTable.Text2(25992)));
		}

		private static Bitmap GetEmbeddedImage5()
		{
			return new Bitmap(typeof(MainForm).Assembly.GetManifestResourceStream(Resources2.StringTable.Text2(26024)));
		}

		private static Bitmap GetEmbeddedImage6()
		{
			return new Bitmap(typeof(MainForm).Assembly.GetManifestResourceStream(Resources2.StringTable.Text2(26076)));
		}

		private static nint GetBitmapHandle(Bitmap bitmap)
		{
			// GetHbitmap creates a separate GDI bitmap, which the caller must delete with
			// DeleteObject.
			return bitmap.GetHbitmap();
		}

		private static int GetImageWidth(Bitmap bitmap)
		{
			return bitmap.Width;
		}

		private static int GetImageHeight(Bitmap bitmap)
		{
			return bitmap.Height;
		}

		private static double RoundValue(double value)
		{
			// Math.Round rounds halves to even. For example, 40.5 gives 40 and 41.5 gives 42.
			return Math.Round(value);
		}

		private static void ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			MessageBox.Show(text, caption, buttons, icon, defaultButton);
		}

		private static void ShowError(string text)
		{
			MessageBox.Show(text);
		}

		private static nint ToFontHandle(Font font)
		{
			// ToHfont creates a separate GDI font, which the caller must delete with DeleteObject.
			return font.ToHfont();
		}
	}
}
