/*
 * LoadSkin rebuilds the form's drawing resources from the skin. It reconnects the device context,
 * optionally reloads the skin document, takes GDI font handles from fixed slots of
 * FontLayoutLoader.Fonts, and loads named bitmaps into device contexts while LoadSkinBitmap writes
 * each image's size into a shared size field. From those sizes it derives masks, solid tiles,
 * scroll settings and list bounds, then hands off to RunPipeline unless IsStarting is set.
 * Problems travel through the shared hasFailed flag, which is checked at several points.
 * RunPipeline reloads contacts and lays out the lookups under SyncRoot, then redraws.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace App
{
    internal partial class MainForm2 : Form
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool LoadSkin(bool reloadSkin, bool applySettings)
        {
            // Readiness is cleared before any handle is replaced, and nothing in this method sets
            // it back.
            IsReady = false;
            ReleaseDeviceContext();
            Connect(true, IsFocused);
            // WindowHandle is the DC that every bitmap load uses when no back buffer exists.
            WindowHandle = Canvas.GetDC(DeviceHandle);
            // The && means the skin document is only read when reloadSkin is true. If that read
            // fails, the method returns at once with IsReady still false and no font or bitmap
            // handle changed.
            if (reloadSkin && !drawContext.LoadDocument(ContactSettings.SkinsFilePath))
            {
                return false;
            }

            // The slots are read in a fixed map, so a different slot order in the skin changes
            // which text uses which font. Slots 9, 10, 15 and 17 to 19 are not read here, and slot
            // 15 is only borrowed briefly during layout further down.
            HeaderFont = GetFontHandle(FontLayoutLoader.Fonts[0]);
            ToolbarFont = GetFontHandle(FontLayoutLoader.Fonts[1]);
            ItemFont = GetFontHandle(FontLayoutLoader.Fonts[2]);
            shadeHandle = GetFontHandle(FontLayoutLoader.Fonts[3]);
            PrimaryFont = GetFontHandle(FontLayoutLoader.Fonts[5]);
            SecondaryFont = GetFontHandle(FontLayoutLoader.Fonts[6]);
            LabelFont = GetFontHandle(FontLayoutLoader.Fonts[7]);
            glowHandle = GetFontHandle(FontLayoutLoader.Fonts[8]);
            CursorFont = GetFontHandle(FontLayoutLoader.Fonts[20]);
            DetailTitleFont = GetFontHandle(FontLayoutLoader.Fonts[11]);
            DetailCaptionFont = GetFontHandle(FontLayoutLoader.Fonts[12]);
            DetailTextFont = GetFontHandle(FontLayoutLoader.Fonts[14]);
            anchorValue = GetFontHandle(FontLayoutLoader.Fonts[13]);
            ListFont = GetFontHandle(FontLayoutLoader.Fonts[4]);
            PopupFont = GetFontHandle(FontLayoutLoader.Fonts[16]);

            // The bitmap names come from the resource table by numeric key and are passed by ref,
            // so LoadSkinBitmap may rewrite each variable.
            string headerName = AppStrings.Resources2.GetString(18496);
            string footerName = AppStrings.Resources2.GetString(18520);
            string pageNumberName = AppStrings.Resources2.GetString(18556);
            string highlightName = AppStrings.Resources2.GetString(18594);
            string backgroundName = AppStrings.Resources2.GetString(18632);
            string cursorName = AppStrings.Resources2.GetString(18670);
            string headerRowName = AppStrings.Resources2.GetString(18708);
            string paletteName = AppStrings.Resources2.GetString(18740);
            string stringFormatName = AppStrings.Resources2.GetString(18778);
            string spriteAName = AppStrings.Resources2.GetString(18816);
            string spriteCName = AppStrings.Resources2.GetString(18858);
            string spriteEName = AppStrings.Resources2.GetString(18900);
            string statusName = AppStrings.Resources2.GetString(18942);
            string spriteGName = AppStrings.Resources2.GetString(18984);
            string spriteIName = AppStrings.Resources2.GetString(19026);
            string spriteJName = AppStrings.Resources2.GetString(19068);
            string spriteLName = AppStrings.Resources2.GetString(19110);

            // This flag is set only when the list row height or the header row height changes, so
            // the locator's row sizes are rebuilt only then.
            bool metricsChanged = false;
            hasFailed = false;
            int previousHeight = CharMetrics.Height;

            IntPtr dc;
            // With a back buffer, a fresh DC from DeviceHandle serves only the background load. It
            // is then released, and the background bitmap's DC becomes the source for every later
            // load.
            if (Canvas.BackBuffer != IntPtr.Zero)
            {
                dc = NativeGdi.GetDC(DeviceHandle);
            }
            else
            {
                dc = WindowHandle;
            }

            // LoadSkinBitmap returns a DC holding the image, stores a second handle in its first
            // ref argument, and writes the image's size into the second.
            BackgroundBitmap = LoadSkinBitmap(ref angleHandle, ref CharMetrics, dc, ref backgroundName);
            if (Canvas.BackBuffer != IntPtr.Zero)
            {
                NativeGdi.ReleaseDC(DeviceHandle, dc);
                dc = BackgroundBitmap;
            }

            // The background, cursor and highlight loads all write CharMetrics, so the last one
            // loaded sets the size. With a height of 20 before and 24 after, metricsChanged
            // becomes true.
            CursorBitmap = LoadSkinBitmap(ref depthHandle, ref CharMetrics, dc, ref cursorName);
            HighlightBitmap = LoadSkinBitmap(ref keyHandle, ref CharMetrics, dc, ref highlightName);
            if (previousHeight != CharMetrics.Height)
            {
                metricsChanged = true;
            }

            previousHeight = ItemMetrics.Height;
            HeaderRowBitmap = LoadSkinBitmap(ref tagHandle, ref ItemMetrics, dc, ref headerRowName);
            if (previousHeight != ItemMetrics.Height)
            {
                metricsChanged = true;
            }

            HeaderBitmap = LoadSkinBitmap(ref indexHandle, ref BackdropSize, dc, ref headerName);
            FooterBitmap = LoadSkinBitmap(ref linkHandle, ref FooterSize, dc, ref footerName);
            PageNumberBitmap = LoadSkinBitmap(ref offsetHandle, ref MarginRegion, dc, ref pageNumberName);
            paletteHandle = LoadSkinBitmap(ref lineHandle2, ref OriginMetrics, dc, ref paletteName);
            stringFormatHandle = LoadSkinBitmap(ref chipHandle, ref padSize, dc, ref stringFormatName);
            // Seven sprites share CellRegion, so spriteJ, the last of them, decides its final
            // size.
            SpriteHandleA = LoadSkinBitmap(ref dropHandle, ref CellRegion, dc, ref spriteAName);
            SpriteHandleC = LoadSkinBitmap(ref sliderHandle, ref CellRegion, dc, ref spriteCName);
            SpriteHandleE = LoadSkinBitmap(ref pinHandle, ref CellRegion, dc, ref spriteEName);
            statusHandle = LoadSkinBitmap(ref hookHandle, ref CellRegion, dc, ref statusName);
            SpriteHandleG = LoadSkinBitmap(ref cursorPosHandle, ref CellRegion, dc, ref spriteGName);
            SpriteHandleI = LoadSkinBitmap(ref dotHandle, ref CellRegion, dc, ref spriteIName);
            SpriteHandleJ = LoadSkinBitmap(ref gapHandle, ref CellRegion, dc, ref spriteJName);
            SpriteHandleL = LoadSkinBitmap(ref messageHandle, ref CursorSize, dc, ref spriteLName);
            // Menu rows take the size of a bottom cell; no code here makes their own images.
            ItemSize = SelectedItemSize = CellRegion;
            // Detail rows and the detail's header band take the list's row height and the rows'
            // ends the header row's, for the same reason.
            PadMetrics = IndentMetrics = InsetSize = OffsetSize = GapSize = CharMetrics;
            SpacingSize = StepSize = ItemMetrics;
            // Pop-up rows take the list's row size and its buttons a bottom cell's, for the same reason.
            GlyphSize = CharSize = SpaceSize = CharMetrics;
            TabSize = IndentSize = CellRegion;

            // LoadSkinBitmap reports trouble through hasFailed rather than a return value, so the
            // flag is checked after each batch of bitmaps.
            if (hasFailed)
            {
                return false;
            }

            // The SettingsLoader is created fresh on each call. The window text becomes title, or
            // ProgramName when title is null.
            if (applySettings)
            {
                SettingsLoader loader = new SettingsLoader();
                ApplySettings(loader, title);
                ResetStyles();
            }

            // baseOffset only ever grows: it becomes the largest of itself, the list row height,
            // the header row height and Positions[14, 1]. With values 10, 24, 30 and 18 it becomes
            // 30. With a board height of 320, a header of 40 and a cell of 30, the global level is
            // 320 − 40 − 30 + 30 = 280.
            if (RedrawPending)
            {
                if (CharMetrics.Height > baseOffset)
                {
                    baseOffset = CharMetrics.Height;
                }
                if (ItemMetrics.Height > baseOffset)
                {
                    baseOffset = ItemMetrics.Height;
                }
                if (FontLayoutLoader.Positions[14, 1] > baseOffset)
                {
                    baseOffset = FontLayoutLoader.Positions[14, 1];
                }

                SlotAllocator.SetGlobalLevel(BoardRegion.Height - BackdropSize.Height - CellRegion.Height + baseOffset);
                if (RefreshSuspended)
                {
                    Accumulator += stepDelta;
                }

                LoadItems(dc);
                // The target bitmap is twice the board's width. SetBkMode 1 is GDI's TRANSPARENT,
                // so text is drawn without filling its background.
                TargetHandle = CreateBitmapDc(ref marginHandle, ref PaddingSize, dc, BoardRegion.Width * 2, BoardRegion.Height);
                NativeGdi.SetBkMode(TargetHandle, 1);
                // SelectObject returns the object it replaces, so embossHandle and cacheSlots keep
                // the handles that were selected before the header font.
                embossHandle = NativeGdi.SelectObject(TargetHandle, HeaderFont);
                cacheSlots[0] = NativeGdi.SelectObject(handleTable[0], HeaderFont);
                cacheSlots[1] = NativeGdi.SelectObject(handleTable[1], HeaderFont);
            }

            // The masks are built after the RedrawPending block whether or not it ran. Each one
            // pairs a loaded bitmap and its size with an overlay entry.
            MarkerBitmap = BuildMask(ref commandHandle, dc, FooterBitmap, FooterSize, FontLayoutLoader.Overlays[0]);
            SelectedPageBitmap = BuildMask(ref actionHandle, dc, PageNumberBitmap, MarginRegion, FontLayoutLoader.Overlays[0]);
            SpriteHandleM = BuildMask(ref frameHandle2, dc, SpriteHandleL, CursorSize, FontLayoutLoader.Overlays[4]);

            if (hasFailed)
            {
                return false;
            }

            if (reloadSkin)
            {
                // The thread runs at Highest priority only around the layout calls, and the
                // earlier priority is restored after the graphics are released.
                ThreadPriority previousPriority = SetThreadPriority(ThreadPriority.Highest);
                Graphics graphics = CreateGraphics();
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Backdrop, BackdropSize);
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Footer, FooterSize);
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Margin, MarginRegion);
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Cell, CellRegion);
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Character, CharMetrics);
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Label, CharMetrics);
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Item, ItemMetrics);
                // ErrorText is laid out with slot 15 borrowing the font of slot 5, and the slot is
                // nulled straight afterwards.
                FontLayoutLoader.Fonts[15] = FontLayoutLoader.Fonts[5];
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.ErrorText, CharMetrics);
                FontLayoutLoader.Fonts[15] = null;
                drawContext.LayoutItem(ref graphics, FontLayoutLoader.LayoutSlot.Cursor, CursorSize);

                // From revision 30000 up, two positions move down by the header height, truncated
                // to short. Placements[9, 1] is the letter bar's top read by LayoutLookups.
                if (FontLayoutLoader.FileRevision >= 30000u)
                {
                    FontLayoutLoader.Positions[8, 1] += (short)BackdropSize.Height;
                    FontLayoutLoader.Placements[9, 1] += (short)BackdropSize.Height;
                }

                ReleaseGraphics(graphics);
                SetThreadPriority(previousPriority);

                if (hasFailed)
                {
                    return false;
                }
            }

            // The spacer tile takes the list's character cell size and is filled with the skin's
            // background colour. The same rectangle and brush then fill the detail tile, and the
            // brush is deleted after both fills.
            SpaceMetrics.SetDimensions(CharMetrics.Width, CharMetrics.Height);
            SpacerBitmap = CreateBitmapDc(ref boxHandle, ref SpaceMetrics, dc, SpaceMetrics.Width, SpaceMetrics.Height);
            IntPtr brush = NativeGdi.CreateSolidBrush(FontLayoutLoader.Background);
            NativeMethods.BoundsRect rect = new NativeMethods.BoundsRect(0, 0, SpaceMetrics.Width, SpaceMetrics.Height);
            NativeGdi.FillRect(SpacerBitmap, ref rect, brush);
            // The detail background tile (LayoutSpans) is the same, as no code here loads its own image.
            DetailTile = CreateBitmapDc(ref hueHandle, ref clientMetrics, dc, SpaceMetrics.Width, SpaceMetrics.Height);
            NativeGdi.FillRect(DetailTile, ref rect, brush);
            NativeGdi.DeleteObject(brush);

            // Scale is the board width divided by 240, rounded up: 480 gives 2, 481 gives 3 and
            // 200 gives 1.
            if (BoardRegion.Width % 240 > 0)
            {
                Scale = BoardRegion.Width / 240 + 1;
            }
            else
            {
                Scale = BoardRegion.Width / 240;
            }

            // Level 0 leaves ThumbnailWidth as it is and only recomputes the scroll values from
            // the new Scale.
            ApplyLevel(0);

            if (metricsChanged)
            {
                ConfigureLocator(BlockLocator, BoardRegion.Width, BoardRegion.Height, CharMetrics.Height, ItemMetrics.Height);
            }

            // The lists start below the header band. Their visible height is the bounds height
            // minus the header and the bottom cell: 320 − 40 − 30 = 250.
            SetLocatorBounds(BlockLocator, 0, BackdropSize.Height, BoardRegion.Width, BoundsSize.Height - BackdropSize.Height - CellRegion.Height);
            // The integer division gives a padding of 12 for a 480-pixel board.
            Padding = BoardRegion.Width / 40;

            // When IsStarting is set, the method stops here and RunPipeline is skipped.
            if (IsStarting)
            {
                return true;
            }

            // The pipeline can set hasFailed too, so the result reflects both the loading and the
            // pipeline.
            RunPipeline(reloadSkin, applySettings);
            return !hasFailed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyLevel(ushort level)
        {
            // A level of 0 keeps the current thumbnail width.
            if (level > 0)
            {
                ContactSettings.ThumbnailWidth = level;
            }

            // The tick count is capped at 5000 by Limit.
            LevelTicks = Limit(5000, (int)NativeGdi.GetTickCount());
            // Samples and threshold are both Scale × 10, so 20 at Scale 2. Decay ticks are
            // ComputeScale() × 50 / 1000, truncated, so 50 for a value of 1000.
            ConfigureScroll(BlockLocator, Scale * 10, Scale * 10, (int)(ComputeScale() * 50d / 1000d));
            // The step is ThumbnailWidth × 100, so a width of 3 gives 300.
            SetLocatorStep(BlockLocator, ContactSettings.ThumbnailWidth * 100);
            // With ComputeScale() at 1000 each line is 230 wide, so a 480 board gives 480 / 230 ≈
            // 2.08, truncated to 2.
            lineCount = (int)(BoardRegion.Width / (double)(ComputeScale() * 230d / 1000d));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetView()
        {
            // Mode 1 sets IsLoading, and RunPipeline clears it once the contacts are reloaded and
            // laid out.
            SelectMode(1);
            RunPipeline(true, true);
        }

        /// <summary>
        /// Row heights for the lists: contact rows are rowHeight high, header rows headerHeight.
        /// </summary>
        private static void ConfigureLocator(Indexer locator, int width, int height, int rowHeight, int headerHeight)
        {
            // Every slot gets the contact row height first, and then the header slot is
            // overwritten. Reversing the two steps would lose the header height.
            for (int i = 0; i < Indexer.Sizes.Length; i++)
            {
                Indexer.Sizes[i] = rowHeight;
            }
            Indexer.Sizes[Indexer.ReadKind(Indexer.Kind.Header)] = headerHeight;
        }

        // Every list starts at top, and height of it is visible.
        private static void SetLocatorBounds(Indexer locator, int left, int top, int width, int height)
        {
            for (int i = 0; i < Indexer.Tops.Length; i++)
            {
                Indexer.Tops[i] = top;
            }
            Indexer.Visible = height;
        }

        // A fling averages the last samples and decays after maxAttempts ticks.
        private static void ConfigureScroll(Indexer locator, int samples, int threshold, int decayTicks)
        {
            locator.divisor = samples;
            locator.threshold = threshold;
            locator.maxAttempts = decayTicks;
            // After those ticks a fling keeps this share of its speed per tick, rising towards the
            // locator's cap of 0.98.
            locator.BaseRatio = 0.9f;
        }

        private static void SetLocatorStep(Indexer locator, int step)
        {
            locator.elapsed = step;
        }

        /// <summary>
        /// Returns the smaller of the two values, so value can never exceed limit.
        /// </summary>
        private static int Limit(int limit, int value)
        {
            return Math.Min(limit, value);
        }

        private void ApplySettings(SettingsLoader loader, string title)
        {
            Text = title ?? ProgramName;
        }

        // Mode 1 marks the contacts as loading until the pipeline has run.
        private static void SelectMode(int mode)
        {
            // Any nonzero mode counts as loading, and only 0 clears it.
            IsLoading = mode != 0;
        }

        /// <summary>
        /// Loads the contacts of the store into the index when asked, lays out the rows and
        /// the menu, and draws the page.
        /// </summary>
        private void RunPipeline(bool reloadContacts, bool applySettings)
        {
            // Reloading and layout happen under SyncRoot, while Redraw runs after the lock is
            // released.
            lock (SyncRoot)
            {
                if (reloadContacts)
                {
                    // Contacts must be loaded before the recent entries, because those entries are
                    // linked to contacts by id.
                    BlockLocator.LoadContacts();
                    PendingCount = 0;
                    ResetStyles();
                    // The recent list and the call log are the other two views. Recent entries
                    // come back from their files without a row, and are linked by contact id.
                    RecentEntry.LoadEntries(Indexer.HistoryEntries, Indexer.Archive);
                    // The index is rebuilt after the history entries are linked, then the schedule
                    // is built and applied.
                    BlockLocator.RebuildIndex();
                    Indexer.BuildSchedule();
                    Indexer.Apply(true, true);
                }
                // The lookups are laid out on every call, even when no contacts were reloaded.
                CategoryIndex = LayoutLookups(CategoryIndex);
                if (applySettings)
                {
                    BuildHeaderRow();
                }
                // IsLoading is cleared inside the lock, before the redraw.
                IsLoading = false;
            }
            Redraw(true);
        }

        /// <summary>
        /// The rows of the chosen category under their letter and kana headers (Indexer.BuildLookups);
        /// the letter bar is then split evenly between the groups, and the categories are laid
        /// out as the rows of their list. Gives the category as BuildLookups leaves it.
        /// </summary>
        private static ushort LayoutLookups(ushort filter)
        {
            filter = BlockLocator.BuildLookups(filter);
            Indexer.Layout(Indexer.Kind.NodeList, Indexer.Nodes);
            // The bar runs from Placements[9, 1] and is at least as tall as the visible list
            // height.
            int barTop = FontLayoutLoader.Placements[9, 1];
            int barHeight = Math.Max(FontLayoutLoader.Heights[9], Indexer.Visible);
            for (int i = 0; i < Indexer.ItemCount(Indexer.Groups); i++)
            {
                // Integer division splits the bar into even bands. With a top of 100, a height of
                // 300 and 3 groups, the bands are 100–199, 200–299 and 300–399. With no groups,
                // the loop does not run.
                Indexer.Groups[i].Rank = barTop + barHeight * i / Indexer.ItemCount(Indexer.Groups);
                Indexer.Groups[i].Score = barTop + barHeight * (i + 1) / Indexer.ItemCount(Indexer.Groups) - 1;
            }
            return filter;
        }
    }
}
