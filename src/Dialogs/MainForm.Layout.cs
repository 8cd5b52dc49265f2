/*
 * Rebuilds the form's skin from the map that SettingsManager.SkinFilePath names and prepares the
 * scrolling list, then records the settings rows that list shows. UpdateLayout loads the map,
 * creates fonts, loads skin bitmaps into static handle and size fields, and tints copies of some
 * with accent colours. It rebuilds the per-slot and window back buffers only while pendingRefresh
 * is set, lays out the tiles, and then sets the Board session's spacing, speed, margins and bounds
 * through the small setters at the end of the file. The order matters because later steps read
 * sizes that earlier loads fill, and every HasError check ends the layout with false. The Add
 * methods each append one SortableRecord to Board.Items and advance the caller's sort key by one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dialogs
{
	internal partial class MainForm : Form
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool UpdateLayout()
		{
			// If the skin map fails to load, HasError is set and no font or bitmap is touched.
			if (!Position.LoadMap(SettingsManager.SkinFilePath))
			{
				HasError = true;
				return false;
			}

			int fontSize = 12;
			// QuaternaryHandle uses only the name of font 14, at a fixed size of 12 and regular
			// style, while ValueFont below takes font 14 whole.
			QuaternaryHandle = CreateFontHandle(GetFontName(MapLoader.Fonts[14]), fontSize, FontStyle.Regular);
			DefaultFont = GetFontHandle(MapLoader.Fonts[0]);
			SecondaryHandle = GetFontHandle(MapLoader.Fonts[1]);
			LargeFont = GetFontHandle(MapLoader.Fonts[2]);
			ValueFont = GetFontHandle(MapLoader.Fonts[14]);
			// The float size is truncated, so a 10.5 point font becomes 10.
			GutterHandle = CreateFontHandle(GetFontName(MapLoader.Fonts[13]), (int)GetFontSize(MapLoader.Fonts[13]), GetFontStyle(MapLoader.Fonts[13]));
			MarginHandle = GetFontHandle(MapLoader.Fonts[3]);

			// Whatever sets HasError during the font step stops the layout here, before any bitmap
			// is loaded.
			if (HasError)
			{
				return false;
			}

			// Each local holds the file name of one skin image, read from the string table by id;
			// the names only matter where they are passed to a loader.
			string frameFile = Resources2.StringTable.Text2(23978);
			string shadowFile = Resources2.StringTable.Text2(24002);
			string highlightFile = Resources2.StringTable.Text2(24038);
			string titleFile = Resources2.StringTable.Text2(24076);
			string borderFile = Resources2.StringTable.Text2(24118);
			string hoverFile = Resources2.StringTable.Text2(24160);
			string pressedFile = Resources2.StringTable.Text2(24202);
			string disabledFile = Resources2.StringTable.Text2(24244);
			string dialogFile = Resources2.StringTable.Text2(24286);
			string backdropFile = Resources2.StringTable.Text2(24328);
			string cursorFile = Resources2.StringTable.Text2(24364);
			string highlightImageFile = Resources2.StringTable.Text2(24402);
			string borderImageFile = Resources2.StringTable.Text2(24442);
			string shadowImageFile = Resources2.StringTable.Text2(24480);
			string topFile = Resources2.StringTable.Text2(24524);
			string bottomFile = Resources2.StringTable.Text2(24570);
			string leftFile = Resources2.StringTable.Text2(24608);
			string rightFile = Resources2.StringTable.Text2(24648);
			string headerFile = Resources2.StringTable.Text2(24686);
			string footerFile = Resources2.StringTable.Text2(24730);
			string labelFile = Resources2.StringTable.Text2(24776);
			string sidebarFile = Resources2.StringTable.Text2(24818);
			string currentFile = Resources2.StringTable.Text2(24858);
			string startFile = Resources2.StringTable.Text2(24918);
			string scrollbarFile = Resources2.StringTable.Text2(24978);
			string tooltipFile = Resources2.StringTable.Text2(25028);
			string thumbFile = Resources2.StringTable.Text2(25082);
			HasError = false;

			nint source;

			// With a non-zero render mode, a device context for ContextHandle is the source only
			// for the backdrop load. It is released at once, and BackdropBitmap becomes the source
			// for every later load. In mode 0, ActiveHandle is the source throughout, so the
			// backdrop has to be loaded first.
			if (Canvas.RenderMode != 0)
			{
				source = NativeGdi.GetDC(ContextHandle);
			}
			else
			{
				source = ActiveHandle;
			}

			BackdropBitmap = LoadBitmap(ref NoiseHandle, ref ActiveSurface, source, backdropFile);

			if (Canvas.RenderMode != 0)
			{
				NativeGdi.ReleaseDC(ContextHandle, source);
				source = BackdropBitmap;
			}

			// Each load takes a second handle and a size by reference. Sizes such as PrimarySize,
			// SecondarySize, Clock and TileSize are read later by BuildPattern, the row-height
			// search, LayoutTile and ApplyScale.
			SidebarHandle = LoadBitmap(ref InsetHandle, ref previousPosition, source, sidebarFile);
			ScrollbarHandle = LoadBitmap(ref OutsetHandle, ref TileSize, source, scrollbarFile);
			TooltipHandle = LoadBitmap(ref FillHandle, ref marginBounds, source, tooltipFile);
			ThumbHandle = LoadBitmap(ref StrokeHandle, ref borderBounds, source, thumbFile);
			CursorHandle = LoadBitmap(ref GrainHandle, ref PrimarySize, source, cursorFile);
			HighlightHandle = LoadBitmap(ref RippleHandle, ref SecondarySize, source, highlightImageFile);
			BorderHandle = LoadBitmap(ref WaveHandle, ref Clock, source, borderImageFile);
			ShadowHandle = LoadBitmap(ref SpreadHandle, ref TertiarySize, source, shadowImageFile);
			TopHandle = LoadBitmap(ref ScaleHandle, ref QuaternarySize, source, topFile);
			// ToolbarSize and FooterSize from these two scaled loads are the sizes the toolbar and
			// footer tiles are laid out with, and FooterSize also places the footer tile at the
			// end.
			ShadowBitmap = LoadBitmapScaled(ref WidthHandle, ref ToolbarSize, source, shadowFile, true);
			HighlightBitmap = LoadBitmapScaled(ref HeightHandle, ref FooterSize, source, highlightFile, true);
			// Copy the cursor size before CompositeTile can change PrimarySize, because the bottom
			// edge tile below is composited at the original cursor dimensions.
			NativeGdi.NativeSize cursorSize = new NativeGdi.NativeSize(PrimarySize.Width, PrimarySize.Height);

			// Only maps with FileVersion 30000 or higher composite the cursor tile with the border
			// image at Clock size; older maps keep the plain cursor.
			if (MapLoader.FileVersion >= 30000U)
			{
				CursorHandle = CompositeTile(CursorHandle, ref GrainHandle, ref PrimarySize, source, BorderHandle, Clock);
			}

			// The five tile images are tinted with AccentColors[2] and the two scaled bitmaps with
			// AccentColors[0]. Each call takes the handle and size produced above, so it must run
			// after the composite step.
			GridHandle = BuildPattern(ref SelectionHandle, source, CursorHandle, PrimarySize, MapLoader.AccentColors[2]);
			PaletteHandle = BuildPattern(ref MarkerHandle, source, HighlightHandle, SecondarySize, MapLoader.AccentColors[2]);
			TrailHandle = BuildPattern(ref PointerHandle, source, BorderHandle, Clock, MapLoader.AccentColors[2]);
			BackHandle = BuildPattern(ref PreviewHandle, source, ShadowHandle, TertiarySize, MapLoader.AccentColors[2]);
			FrontHandle = BuildPattern(ref GuideHandle, source, TopHandle, QuaternarySize, MapLoader.AccentColors[2]);
			AccentBitmap = BuildPattern(ref RulerHandle, source, ShadowBitmap, ToolbarSize, MapLoader.AccentColors[0]);
			MutedBitmap = BuildPattern(ref HatchHandle, source, HighlightBitmap, FooterSize, MapLoader.AccentColors[0]);

			// The five edge loads share one scratch size. Nothing later reads it except the
			// composite below, which first resets it to the saved cursor size.
			NativeGdi.NativeSize edgeSize = new NativeGdi.NativeSize(0, 0);
			BottomHandle = LoadBitmap(ref OffsetHandle, ref edgeSize, source, bottomFile);
			LeftHandle = LoadBitmap(ref SkewHandle, ref edgeSize, source, leftFile);
			RightHandle = LoadBitmap(ref FadeHandle, ref edgeSize, source, rightFile);
			HeaderHandle = LoadBitmap(ref TrimHandle, ref edgeSize, source, headerFile);
			FooterHandle = LoadBitmap(ref PadHandle, ref edgeSize, source, footerFile);

			if (MapLoader.FileVersion >= 30000U)
			{
				edgeSize.SetDimensions(cursorSize.Width, cursorSize.Height);
				BottomHandle = CompositeTile(BottomHandle, ref OffsetHandle, ref edgeSize, source, RightHandle, Clock);
			}

			// ClientSize2 is used as the top bar size and BottomMargin as the bottom bar size in
			// the content height, the session bounds and LayoutTile. BottomMargin is passed to
			// seven loads in a row, so the value left by the last one is the one used.
			FrameBitmap = LoadBitmap(ref StrideHandle, ref ClientSize2, source, frameFile);
			LabelBitmap = LoadBitmap(ref DepthHandle, ref BottomMargin, source, labelFile);
			TitleBitmap = LoadBitmap(ref AlphaHandle, ref BottomMargin, source, titleFile);
			BorderBitmap = LoadBitmap(ref ShadeHandle, ref BottomMargin, source, borderFile);
			HoverBitmap = LoadBitmap(ref TintHandle, ref BottomMargin, source, hoverFile);
			PressedBitmap = LoadBitmap(ref GlowHandle, ref BottomMargin, source, pressedFile);
			DisabledBitmap = LoadBitmap(ref BlurHandle, ref BottomMargin, source, disabledFile);
			DialogHandle = LoadBitmap(ref EdgeHandle, ref BottomMargin, source, dialogFile);

			// The current and start images are loaded only so that currentPosition and
			// startPosition get filled; their handles are released straight away.
			nint overlay = IntPtr.Zero;
			nint overlayMask = IntPtr.Zero;
			overlay = LoadBitmap(ref overlayMask, ref currentPosition, source, currentFile);
			ReleaseHandles(ref overlay, ref overlayMask, ref DeviceHandle);
			overlay = LoadBitmap(ref overlayMask, ref startPosition, source, startFile);
			ReleaseHandles(ref overlay, ref overlayMask, ref DeviceHandle);

			if (HasError)
			{
				return false;
			}

			// BaseOffset is the client width divided by 240 and rounded up: 800 gives 3 remainder
			// 80, so 4, while 720 gives exactly 3.
			if (ClientSize.Width % 240 > 0)
			{
				BaseOffset = ClientSize.Width / 240 + 1;
			}
			else
			{
				BaseOffset = ClientSize.Width / 240;
			}

			// With BaseOffset 4 the spacing is 20.
			CurrentSession.Spacing = 5 * BaseOffset;

			// The slot and window bitmaps and the settings are rebuilt only while pendingRefresh is
			// set; later calls reuse them.
			if (pendingRefresh)
			{
				pendingRefresh = false;
				SettingsLoader settings = new SettingsLoader();
				settings.LoadSettings();

				// rowHeight becomes the largest of the five tile heights, the tile offset at row
				// 14 column 1, and six times the spacing. For example, tiles under 120 with
				// spacing 20 give 120.
				int rowHeight = 0;

				if (Clock.Height > rowHeight)
				{
					rowHeight = Clock.Height;
				}

				if (PrimarySize.Height > rowHeight)
				{
					rowHeight = PrimarySize.Height;
				}

				if (SecondarySize.Height > rowHeight)
				{
					rowHeight = SecondarySize.Height;
				}

				if (TertiarySize.Height > rowHeight)
				{
					rowHeight = TertiarySize.Height;
				}

				if (QuaternarySize.Height > rowHeight)
				{
					rowHeight = QuaternarySize.Height;
				}

				if (GetOffset(MapLoader.TileOffsets, 14, 1) > rowHeight)
				{
					rowHeight = GetOffset(MapLoader.TileOffsets, 14, 1);
				}

				if (CurrentSession.Spacing * 6 > rowHeight)
				{
					rowHeight = CurrentSession.Spacing * 6;
				}

				// The content height is the screen height minus the top and bottom bars plus one
				// row. It is taken before SlotAllocator.GlobalLevel is added, so the base only enlarges the
				// slot bitmaps.
				SetContentHeight(ClientSize.Height - ClientSize2.Height - BottomMargin.Height + rowHeight);
				rowHeight += SlotAllocator.GlobalLevel;

				// Each slot gets one bitmap of full width and row height and one ItemList entry,
				// so ItemList grows by SlotAllocator.Modulus each time the layout is rebuilt.
				for (int slot = 0; slot < SlotAllocator.Modulus; slot++)
				{
					// Every slot bitmap is as wide as the client area. SetBkMode 1 is the GDI
					// transparent mode, so text drawn into the slot leaves the pixels behind it
					// unchanged.
					ImageHandles[slot] = ResizeBitmap(ref ClipOffsets[slot], ref tileSizes[slot], source, ClientSize.Width, rowHeight);
					NativeGdi.SetBkMode(ImageHandles[slot], 1);
					SlotAllocator slotEntry = new SlotAllocator();
					ItemList.Add(slotEntry);
				}

				// windowHandle is a back buffer the size of the whole client area, with the same
				// transparent text mode.
				windowHandle = ResizeBitmap(ref ClipHandle, ref screenSize, source, ClientSize.Width, ClientSize.Height);
				NativeGdi.SetBkMode(windowHandle, 1);
			}

			if (HasError)
			{
				return false;
			}

			// The Graphics from the form is used only for these layout calls and released
			// afterwards. Clock is the size for both the Clock and ClockFace tiles.
			Graphics graphics = CreateCanvas(this);
			Position.LayoutTile(ref graphics, MapLoader.TileId.Client, ClientSize2);
			Position.LayoutTile(ref graphics, MapLoader.TileId.Toolbar, ToolbarSize);
			Position.LayoutTile(ref graphics, MapLoader.TileId.Footer, FooterSize);
			Position.LayoutTile(ref graphics, MapLoader.TileId.Margin, BottomMargin);
			Position.LayoutTile(ref graphics, MapLoader.TileId.Clock, Clock);
			Position.LayoutTile(ref graphics, MapLoader.TileId.ClockFace, Clock);
			ReleaseGraphics(graphics);
			Position.DisposeFonts();

			if (HasError)
			{
				return false;
			}

			// Passing 0 leaves SettingsManager.ScreenWidth unchanged and only recomputes
			// ItemCount, the margins, the scale and ScrollStep.
			ApplyScale(0);
			// The flick speed limit grows with width: BaseOffset 4 gives 128 pixels a frame.
			ResizeSession(CurrentSession, ClientSize.Width, ClientSize.Height, BaseOffset * 32, 0);
			// The list height is the outer form height minus both bars, so it replaces the
			// provisional height set in the refresh branch.
			SetSessionBounds(CurrentSession, 0, ClientSize2.Height, ClientSize.Width, Bounds.Height - ClientSize2.Height - BottomMargin.Height);
			Padding = CurrentSession.Spacing;
			// SelectObject returns the object that was selected before, so CanvasHandle and
			// TileOffsets[0] and [1] keep the previous fonts of the window buffer and the first
			// two slot bitmaps.
			CanvasHandle = NativeGdi.SelectObject(windowHandle, DefaultFont);
			TileOffsets[0] = NativeGdi.SelectObject(ImageHandles[0], DefaultFont);
			TileOffsets[1] = NativeGdi.SelectObject(ImageHandles[1], DefaultFont);
			// This right-aligns the footer tile in row 2 under the top bar. A top bar 800 wide and
			// a footer 120 wide put it at x 680 with width 120.
			SetTileValue(MapLoader.TileCoords, 2, 0, (short)(ClientSize2.Width - FooterSize.Width));
			MapLoader.TileWidths[2] = (ushort)FooterSize.Width;
			return true;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void ApplyScale(ushort scale)
		{
			// Only a positive scale overwrites ScreenWidth, which then feeds the speed below.
			if (scale > 0)
			{
				SettingsManager.ScreenWidth = scale;
			}

			// ItemCount is 5000 divided by the bare row height and rounded up: a row of 120 gives
			// 41 remainder 80, so 42.
			int rowCount = 500;

			if (rowCount * 10 % GetRowHeight() > 0)
			{
				ItemCount = rowCount * 10 / GetRowHeight() + 1;
			}
			else
			{
				ItemCount = rowCount * 10 / GetRowHeight();
			}

			// Both margins are 5 × BaseOffset, and the tolerance is 5% of the horizontal DPI,
			// truncated: 96 DPI gives 4.
			SetSessionMargins(CurrentSession, 5 * BaseOffset, 5 * BaseOffset, (int)(GetDpi() * 50d / 1000d));
			// Friction comes from ScreenHeight, and speed is ScreenWidth scaled by 100.
			SetSessionScale(CurrentSession, SettingsManager.ScreenHeight, SettingsManager.ScreenWidth * 100);
			// ScrollStep is TileSize.Width divided by 20% of the DPI: a width of 192 at 96 DPI
			// gives 192 / 19.2 = 10.
			ScrollStep = (int)(TileSize.Width / (double)(GetDpi() * 200d / 1000d));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AddEntry(ref uint sortKey, uint timestamp, object text)
		{
			// This plain entry shows SettingsLoader.ServerAddress as its label and the text as its
			// only name. The cast throws InvalidCastException if text is not a string.
			SortableRecord record = new SortableRecord();
			record.Label = SettingsLoader.ServerAddress;
			record.SortKey = sortKey++;
			record.Timestamp = timestamp;
			record.Status = SortableRecord.RecordStatus.Entry;
			record.Names[0] = (string)text;
			record.Height = Clock.Width;
			Board.Items.Add(record);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AddRecord(ref uint sortKey, uint timestamp, object text)
		{
			// Same as AddEntry except that the text is also the label and the status is Record.
			SortableRecord record = new SortableRecord();
			record.Label = (string)text;
			record.SortKey = sortKey++;
			record.Timestamp = timestamp;
			record.Status = SortableRecord.RecordStatus.Record;
			record.Names[0] = (string)text;
			record.Height = Clock.Width;
			Board.Items.Add(record);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AddRecordWithNames(SettingsManager.SettingKey key, ref uint sortKey, object text, uint timestamp, int depth, ref string[] names)
		{
			// A choice row: Scale is the last valid index into Names, so three names give 2. The
			// names are copied into a new array, so later changes to the caller's array do not
			// reach the record.
			SortableRecord record = new SortableRecord();
			record.Label = (string)text;
			record.SortKey = sortKey++;
			record.Category = key;
			record.Timestamp = timestamp;
			record.Status = SortableRecord.RecordStatus.Choice;
			record.Depth = depth;
			record.Scale = names.Length - 1;
			record.Offset = 0;
			record.Names = new string[names.Length];

			for (int index = 0; index < names.Length; index++)
			{
				record.Names[index] = names[index];
			}

			// Choice and numeric rows take their height from TileSize.Width, while the other kinds
			// use Clock.Width.
			record.Height = TileSize.Width;
			Board.Items.Add(record);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AddValueRecord(SettingsManager.SettingKey key, ref uint sortKey, object text, uint timestamp, int value, int scale, int offset, int divisor)
		{
			SortableRecord record = new SortableRecord();
			record.Label = (string)text;
			record.SortKey = sortKey++;
			record.Category = key;
			record.Timestamp = timestamp;
			record.Status = SortableRecord.RecordStatus.Numeric;
			record.Depth = value;
			record.Scale = scale;
			record.Offset = offset;
			record.Limit = divisor;

			// A non-zero divisor shows value / divisor, so 15 over 10 shows 1.5 in the current
			// culture's format. A zero divisor shows the raw integer and avoids dividing by zero.
			if (record.Limit != 0)
			{
				double scaled = (double)value / (double)divisor;
				record.Names[0] = scaled.ToString();
			}
			else
			{
				record.Names[0] = value.ToString();
			}

			record.Height = TileSize.Width;
			Board.Items.Add(record);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AddRecordOfKind(SettingsManager.SettingKey key, ref uint sortKey, object text, uint timestamp)
		{
			// The toggle starts from the state stored in SettingsManager.ItemStates at the key's
			// numeric index.
			AddTypedRecord(key, ref sortKey, text, timestamp, SettingsManager.ItemStates[(int)key]);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AddTypedRecord(SettingsManager.SettingKey key, ref uint sortKey, object text, uint timestamp, SettingsManager.ItemState state)
		{
			SortableRecord record = new SortableRecord();
			record.Label = (string)text;
			record.SortKey = sortKey++;
			record.Category = key;
			record.Timestamp = timestamp;
			// A toggle is a two-choice row: Scale 1 gives two names from the string table, and
			// Depth holds the state as a byte.
			record.Status = SortableRecord.RecordStatus.Toggle;
			record.Depth = (byte)state;
			record.Scale = 1;
			record.Offset = 0;
			record.Names = new string[record.Scale + 1];
			record.Names[0] = Resources2.StringTable.Text2(25138);
			record.Names[1] = Resources2.StringTable.Text2(25144);
			record.Height = Clock.Width;
			Board.Items.Add(record);
		}

		private static string GetFontName(Font font)
		{
			return font.Name;
		}

		private static float GetFontSize(Font font)
		{
			return font.Size;
		}

		private static FontStyle GetFontStyle(Font font)
		{
			return font.Style;
		}

		private static int GetOffset(short[,] table, int row, int column)
		{
			return table[row, column];
		}

		private static void SetTileValue(short[,] table, int row, int column, short value)
		{
			table[row, column] = value;
		}

		private static Graphics CreateCanvas(Form form)
		{
			return form.CreateGraphics();
		}

		private static float GetDpi()
		{
			// A Graphics is created for ContextHandle and disposed on each call, so ApplyScale's
			// two calls each open their own.
			using (Graphics graphics = Graphics.FromHwnd(ContextHandle))
			{
				return graphics.DpiX;
			}
		}

		/// <summary>
		/// The slot bitmaps are one row high, plus SlotAllocator.GlobalLevel.
		/// </summary>
		private static int GetRowHeight()
		{
			// tileSizes[0] is the size ResizeBitmap recorded for slot 0, so this value comes from
			// the last run of the refresh branch.
			return tileSizes[0].Height - SlotAllocator.GlobalLevel;
		}

		// The list area is first the screen between the bars plus one row, then SetSessionBounds
		// gives it its exact height.
		private static void SetContentHeight(int height)
		{
			CurrentSession.Height = height;
		}

		private static void SetSessionBounds(Board board, int left, int top, int width, int height)
		{
			board.Height = height;
		}

		// A flick moves at most maxSpeed pixels a frame.
		private static void ResizeSession(Board board, int width, int height, int maxSpeed, int minSpeed)
		{
			board.MaxSpeed = maxSpeed;
		}

		private static void SetSessionMargins(Board board, int top, int bottom, int tolerance)
		{
			// UpdateLayout passes equal top and bottom values, so Margin is 5 × BaseOffset.
			board.Margin = Math.Max(top, bottom);
			board.Tolerance = tolerance;
		}

		private static void SetSessionScale(Board board, int friction, int speed)
		{
			board.Friction = friction;
			board.Speed = speed;
		}
	}
}
