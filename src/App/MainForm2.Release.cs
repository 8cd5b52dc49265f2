using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace App
{
    internal partial class MainForm2 : Form
    {
        /// <summary>
        /// Frees the form's skin resources in a fixed sequence. Each named bitmap or handle goes to
        /// FreeHandleTriple by reference, together with its own partner field and the shared
        /// ScratchHandle. Next come the pooled sprite slots, then a second group of handles that
        /// includes the FallbackHandle, SecondaryDc, TertiaryDc and BackBufferDc targets, and last
        /// the fonts. ShutdownRenderer calls this before the strips and the window DC are released.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FreeSkinHandles()
        {
            FreeHandleTriple(ref HighlightHandle, ref unlockHandle, ref ScratchHandle);
            FreeHandleTriple(ref UnderlineHandle, ref syncHandle, ref ScratchHandle);
            FreeHandleTriple(ref StrikeHandle, ref flushHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleM, ref frameHandle2, ref ScratchHandle);
            FreeHandleTriple(ref ShadowBitmap, ref zoomHandle, ref ScratchHandle);
            FreeHandleTriple(ref MarkerBitmap, ref commandHandle, ref ScratchHandle);
            FreeHandleTriple(ref SelectedPageBitmap, ref actionHandle, ref ScratchHandle);
            FreeHandleTriple(ref slotHandle, ref requestHandle, ref ScratchHandle);
            FreeHandleTriple(ref rowHandle, ref queueHandle, ref ScratchHandle);
            FreeHandleTriple(ref columnHandle, ref updateHandle, ref ScratchHandle);
            FreeHandleTriple(ref sectionHandle, ref refreshHandle, ref ScratchHandle);
            FreeHandleTriple(ref pageHandle, ref resizeHandle, ref ScratchHandle);
            FreeHandleTriple(ref frameHandle, ref moveHandle, ref ScratchHandle);
            FreeHandleTriple(ref HeaderBitmap, ref indexHandle, ref ScratchHandle);
            FreeHandleTriple(ref FooterBitmap, ref linkHandle, ref ScratchHandle);
            FreeHandleTriple(ref PageNumberBitmap, ref offsetHandle, ref ScratchHandle);
            FreeHandleTriple(ref HighlightBitmap, ref keyHandle, ref ScratchHandle);
            FreeHandleTriple(ref BackgroundBitmap, ref angleHandle, ref ScratchHandle);
            FreeHandleTriple(ref CursorBitmap, ref depthHandle, ref ScratchHandle);
            FreeHandleTriple(ref HeaderRowBitmap, ref tagHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpacerBitmap, ref boxHandle, ref ScratchHandle);
            FreeHandleTriple(ref paletteHandle, ref lineHandle2, ref ScratchHandle);
            FreeHandleTriple(ref stringFormatHandle, ref chipHandle, ref ScratchHandle);
            FreeHandleTriple(ref CellBitmapAlt, ref zHandle, ref ScratchHandle);
            FreeHandleTriple(ref CellBitmap, ref alphaHandle, ref ScratchHandle);
            FreeHandleTriple(ref transformHandle, ref colorHandle, ref ScratchHandle);
            FreeHandleTriple(ref DetailTile, ref hueHandle, ref ScratchHandle);
            FreeHandleTriple(ref gradientHandle, ref saturationHandle, ref ScratchHandle);
            FreeHandleTriple(ref hatchHandle, ref brightnessHandle, ref ScratchHandle);
            FreeHandleTriple(ref textureHandle, ref contrastHandle, ref ScratchHandle);
            FreeHandleTriple(ref lineHandle, ref gammaHandle, ref ScratchHandle);
            FreeHandleTriple(ref edgeHandle, ref ratioHandle, ref ScratchHandle);
            FreeHandleTriple(ref outlineHandle, ref limitHandle, ref ScratchHandle);
            FreeHandleTriple(ref fillHandle, ref thresholdHandle, ref ScratchHandle);
            FreeHandleTriple(ref strokeHandle, ref marginHandle2, ref ScratchHandle);
            FreeHandleTriple(ref glyphHandle, ref paddingHandle, ref ScratchHandle);
            FreeHandleTriple(ref markerHandle, ref spacingHandle, ref ScratchHandle);
            FreeHandleTriple(ref labelHandle, ref indentHandle, ref ScratchHandle);
            FreeHandleTriple(ref borderHandle, ref leadingHandle, ref ScratchHandle);
            FreeHandleTriple(ref gridHandle, ref trailingHandle, ref ScratchHandle);
            FreeHandleTriple(ref tickHandle, ref hoverHandle, ref ScratchHandle);
            FreeHandleTriple(ref axisHandle, ref focusHandle, ref ScratchHandle);
            FreeHandleTriple(ref arrowHandle, ref pressHandle, ref ScratchHandle);
            FreeHandleTriple(ref dashHandle, ref releaseHandle, ref ScratchHandle);
            FreeHandleTriple(ref joinHandle, ref clickHandle, ref ScratchHandle);
            FreeHandleTriple(ref capHandle, ref dragHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleA, ref dropHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleB, ref selectHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleC, ref sliderHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleD, ref filterHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleE, ref pinHandle, ref ScratchHandle);
            FreeHandleTriple(ref statusHandle, ref hookHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleG, ref cursorPosHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleH, ref stepHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleI, ref dotHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleJ, ref gapHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleK, ref timerHandle, ref ScratchHandle);
            FreeHandleTriple(ref ItemBitmap, ref eventHandle, ref ScratchHandle);
            FreeHandleTriple(ref SelectedItemBitmap, ref signalHandle, ref ScratchHandle);
            FreeHandleTriple(ref SpriteHandleL, ref messageHandle, ref ScratchHandle);

            // A null SpriteHandles array skips the whole pooled-sprite block, so the scrollTable
            // partners are left as they are.
            if (SpriteHandles != null)
            {
                // The bound is a fixed 15 rather than the array length, so SpriteHandles and
                // scrollTable must each hold at least 15 entries or this loop throws
                // IndexOutOfRangeException.
                for (int i = 0; i < 15; i++)
                {
                    // Slots that still compare equal to IntPtr.Zero are skipped, so
                    // FreeHandleTriple only sees filled slots and the matching scrollTable entry
                    // of an empty slot is left alone.
                    if (!NativeMethods.HandlesEqual(SpriteHandles[i], IntPtr.Zero))
                    {
                        FreeHandleTriple(ref SpriteHandles[i], ref scrollTable[i], ref ScratchHandle);
                    }
                }
            }

            FreeHandleTriple(ref BorderHandle, ref panHandle, ref ScratchHandle);
            FreeHandleTriple(ref ErrorHandle, ref rotateHandle, ref ScratchHandle);
            FreeHandleTriple(ref FrameHandle, ref flipHandle, ref ScratchHandle);
            FreeHandleTriple(ref FallbackHandle, ref mirrorHandle, ref ScratchHandle);
            // SecondaryDc, TertiaryDc, BackBufferDc and FallbackHandle are the four targets
            // DrawLayers draws into, so DrawLayers must not run after this method has handed them
            // to FreeHandleTriple.
            FreeHandleTriple(ref SecondaryDc, ref snapHandle, ref ScratchHandle);
            FreeHandleTriple(ref TertiaryDc, ref gridSnapHandle, ref ScratchHandle);
            FreeHandleTriple(ref BackBufferDc, ref lockHandle, ref ScratchHandle);

            // Fonts have no partner field, so each goes through the single-handle FreeHandleSafe
            // instead of a triple.
            FreeHandleSafe(ref HeaderFont);
            FreeHandleSafe(ref ToolbarFont);
            FreeHandleSafe(ref ItemFont);
            FreeHandleSafe(ref PrimaryFont);
            FreeHandleSafe(ref LabelFont);
            FreeHandleSafe(ref anchorValue);
            FreeHandleSafe(ref SecondaryFont);
            FreeHandleSafe(ref glowHandle);
            FreeHandleSafe(ref shadeHandle);
            FreeHandleSafe(ref ListFont);
            FreeHandleSafe(ref CursorFont);
            FreeHandleSafe(ref PopupFont);
            FreeHandleSafe(ref DetailCaptionFont);
            FreeHandleSafe(ref DetailTextFont);
            FreeHandleSafe(ref DetailTitleFont);
        }

        /// <summary>
        /// Walks every pooled slot from 0 to SlotAllocator.Modulus - 1 and hands handleTable[i],
        /// regionTable[i] and cacheSlots[i] by reference to either FreeHandleTriple (release true)
        /// or FreeHandlePair (release false). ShutdownRenderer passes true. When Modulus is zero,
        /// no slot is touched and only the Strips list is processed. All three tables must be at
        /// least Modulus long.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FreeStrips(bool release)
        {
            for (int i = 0; i < SlotAllocator.Modulus; i++)
            {
                if (release)
                {
                    FreeHandleTriple(ref handleTable[i], ref regionTable[i], ref cacheSlots[i]);
                }
                else
                {
                    FreeHandlePair(ref handleTable[i], ref regionTable[i], ref cacheSlots[i]);
                }
            }

            // The strips are released first and then cleared, so no entry is left holding a
            // freed resource.
            if (Strips != null)
            {
                TrimItems(Strips);
                ClearItems(Strips);
            }
        }

        /// <summary>
        /// Disposes the Graphics it is given and does nothing on null. Because the parameter is
        /// passed by value, the assignment to null only clears the local copy, and the caller's
        /// variable still refers to the disposed object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseGraphics(Graphics graphics)
        {
            if (graphics != null)
            {
                graphics.Dispose();
                graphics = null;
            }
        }

        /// <summary>
        /// Passes DeviceHandle and WindowHandle to Canvas.ReleaseDC, then zeroes WindowHandle so
        /// the field no longer holds the released value. Canvas must still be open here, which is
        /// why ShutdownRenderer closes it only afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseDeviceContext()
        {
            Canvas.ReleaseDC(DeviceHandle, WindowHandle);
            WindowHandle = IntPtr.Zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShutdownRenderer()
        {
            // The ready flag is set before any handle is freed, and the order below matters:
            // bitmaps and the pooled slots go first, then the window DC is given back, and only
            // then is the canvas disposed. ReleaseDeviceContext still takes Canvas, so disposing it
            // earlier would hand a dead canvas to that call.
            IsReady = true;
            FreeSkinHandles();
            // Unlike the skin pairs, TargetHandle is freed with its own two companions,
            // marginHandle and embossHandle, rather than the shared ScratchHandle.
            FreeHandleTriple(ref TargetHandle, ref marginHandle, ref embossHandle);
            // true selects the FreeHandleTriple path for every pooled slot, and the Strips list is
            // then trimmed and cleared.
            FreeStrips(true);
            ReleaseDeviceContext();
            Canvas.Close();
        }

        /// <summary>
        /// The division is done in double because the literal is 10000d. For example, a
        /// ThumbnailWidth of 200 gives 50.0, and 400 gives 25.0. A width of 0 yields positive
        /// infinity rather than an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double ComputeScale()
        {
            return 10000d / ContactSettings.ThumbnailWidth;
        }

        /// <summary>
        /// Draws the header title (layout slot 17) and the footer title (slot 19), each in two
        /// passes. The header outline goes into FallbackHandle and its fill into SecondaryDc. The
        /// footer outline goes into TertiaryDc and its fill into BackBufferDc. Each slot gets one
        /// created font, which is selected into both of its target DCs in turn and then freed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawLayers()
        {
            IntPtr font = GetFontHandle(FontLayoutLoader.Fonts[17]);
            int x = Indexer.ReadPosition(FontLayoutLoader.Placements, 17, 0);
            int y = Indexer.ReadPosition(FontLayoutLoader.Placements, 17, 1);
            // Placement column 0 is x and column 1 is y, and the opposite corner adds the slot's
            // width and height. For example, x 10, y 20, width 100 and height 30 give the
            // rectangle (10, 20, 110, 50).
            NativeMethods.BoundsRect bounds = new NativeMethods.BoundsRect(x, y, x + FontLayoutLoader.Widths[17], y + FontLayoutLoader.Heights[17]);

            // Background mode 1 is GDI TRANSPARENT, so the text is drawn without filling its cells
            // with the background colour.
            NativeGdi.SetBkMode(FallbackHandle, 1);
            // SelectObject returns the object that was selected before, so font now holds
            // FallbackHandle's previous object. The created font is recovered when it is swapped
            // back at the next SelectObject below.
            font = NativeGdi.SelectObject(FallbackHandle, font);
            NativeGdi.SetTextColor(FallbackHandle, FontLayoutLoader.Kinds[17]);
            // bounds goes by reference, and the fill pass below reuses it as it stands after this
            // call. The header uses thickness entry 2 here, and the footer uses entry 4.
            DrawTextRun(FallbackHandle, FontLayoutLoader.Thicknesses[2], FontLayoutLoader.FrameKind.HeaderOutline, FontLayoutLoader.Outlines[17].Value, FontLayoutLoader.Baselines[17], Indexer.ReadPosition(FontLayoutLoader.Placements, 17, 1), SettingsLoader.HeaderTitle, ref bounds, true);
            // Selecting the saved object back restores FallbackHandle's previous object and
            // returns the created font into the font variable, ready for the SecondaryDc pass.
            font = NativeGdi.SelectObject(FallbackHandle, font);

            NativeGdi.SetBkMode(SecondaryDc, 1);
            font = NativeGdi.SelectObject(SecondaryDc, font);
            NativeGdi.SetTextColor(SecondaryDc, FontLayoutLoader.Kinds[17]);
            DrawTextRun(SecondaryDc, FontLayoutLoader.Thicknesses[2], FontLayoutLoader.FrameKind.HeaderFill, FontLayoutLoader.Fills[17].Value, FontLayoutLoader.Baselines[17], Indexer.ReadPosition(FontLayoutLoader.Placements, 17, 1), SettingsLoader.HeaderTitle, ref bounds, true);
            font = NativeGdi.SelectObject(SecondaryDc, font);
            // After the swap back, font is once again the handle created from Fonts[17], so the
            // header font is freed here and not any DC's original object.
            FreeHandleSafe(ref font);

            font = GetFontHandle(FontLayoutLoader.Fonts[19]);
            x = Indexer.ReadPosition(FontLayoutLoader.Placements, 19, 0);
            y = Indexer.ReadPosition(FontLayoutLoader.Placements, 19, 1);
            // The same bounds value is reused for the footer, and SetBounds resets all four edges
            // from slot 19.
            bounds.SetBounds(x, y, x + FontLayoutLoader.Widths[19], y + FontLayoutLoader.Heights[19]);

            NativeGdi.SetBkMode(TertiaryDc, 1);
            font = NativeGdi.SelectObject(TertiaryDc, font);
            NativeGdi.SetTextColor(TertiaryDc, FontLayoutLoader.Kinds[19]);
            DrawTextRun(TertiaryDc, FontLayoutLoader.Thicknesses[4], FontLayoutLoader.FrameKind.FooterOutline, FontLayoutLoader.Outlines[19].Value, FontLayoutLoader.Baselines[19], Indexer.ReadPosition(FontLayoutLoader.Placements, 19, 1), SettingsLoader.FooterTitle, ref bounds, true);
            font = NativeGdi.SelectObject(TertiaryDc, font);

            NativeGdi.SetBkMode(BackBufferDc, 1);
            font = NativeGdi.SelectObject(BackBufferDc, font);
            NativeGdi.SetTextColor(BackBufferDc, FontLayoutLoader.Kinds[19]);
            DrawTextRun(BackBufferDc, FontLayoutLoader.Thicknesses[4], FontLayoutLoader.FrameKind.FooterFill, FontLayoutLoader.Fills[19].Value, FontLayoutLoader.Baselines[19], Indexer.ReadPosition(FontLayoutLoader.Placements, 19, 1), SettingsLoader.FooterTitle, ref bounds, true);
            font = NativeGdi.SelectObject(BackBufferDc, font);
            // As with the header, the second swap returns the slot 19 font, which is freed here.
            FreeHandleSafe(ref font);
        }

        /// <summary>
        /// Hands records to Indexer.ClearSpans and then appends one RankedItem per label, stacking
        /// the rows so the last one ends just above CellRegion. Rank is a row's top and Score its
        /// last pixel. For example, BoundsSize.Height 320, CellRegion.Height 40, ItemSize.Height 30
        /// and two labels give a start of 220: item 0 spans 220 to 249, item 1 spans 250 to 279,
        /// and position comes out as 280. With no labels, no record is added and position is 280.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildRowRecords(ref List<RankedItem> records, ref List<string> labels, out int position)
        {
            Indexer.ClearSpans(records);
            position = BoundsSize.Height - CellRegion.Height - ItemSize.Height * Indexer.ItemCount(labels);
            for (int i = 0; i < Indexer.ItemCount(labels); i++)
            {
                RankedItem item = new RankedItem();
                item.Index = i;
                item.Label = labels[i];
                item.Rank = position;
                position = position + ItemSize.Height;
                item.Score = position - 1;
                records.Add(item);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildHeaderRow()
        {
            List<string> labels = new List<string>();
            Indexer.Kind kind = CurrentKind();

            // This compares the underlying enum values, so which kinds land in this branch depends
            // on the declaration order of Indexer.Kind.
            if (kind > Indexer.Kind.Group)
            {
                if (kind == Indexer.Kind.Recent)
                {
                    labels.Add(SettingsLoader.SelectText);
                    labels.Add(SettingsLoader.CallText);
                    labels.Add(SettingsLoader.AddText);
                    labels.Add(SettingsLoader.MessageText);
                    // Recent always ends with five labels: the four fixed ones, then Menu when
                    // PendingCount is above zero and Back otherwise.
                    if (PendingCount > 0)
                    {
                        labels.Add(SettingsLoader.MenuText);
                    }
                    else
                    {
                        labels.Add(SettingsLoader.BackText);
                    }
                }
                else
                {
                    switch (kind)
                    {
                        case Indexer.Kind.Keypad:
                            labels.Add(SettingsLoader.DoneText);
                            break;
                        case Indexer.Kind.Detail:
                        case Indexer.Kind.Edit:
                            // For example, Edit with the flag On, Grid display and SelectedCount 2
                            // yields Import, Sync, View, Edit, Menu. Detail with SelectedCount 0
                            // yields only Back.
                            if (kind == Indexer.Kind.Edit && ContactSettings.GetPrimaryFlag128() == ContactSettings.Toggle.On)
                            {
                                labels.Add(SettingsLoader.ImportText);
                                labels.Add(SettingsLoader.SyncText);
                            }
                            if (SelectedCount > 0)
                            {
                                if (kind == Indexer.Kind.Edit && ContactSettings.DisplayModeSetting == ContactSettings.DisplayMode.Grid)
                                {
                                    labels.Add(SettingsLoader.ViewText);
                                }
                                labels.Add(SettingsLoader.EditText);
                                labels.Add(SettingsLoader.MenuText);
                            }
                            else
                            {
                                labels.Add(SettingsLoader.BackText);
                            }
                            break;
                        default:
                            labels.Add(SettingsLoader.BackText);
                            break;
                    }
                }
            }
            else if (kind == Indexer.Kind.Main)
            {
                // Main shows the six-action set (Select, Move, Delete, Call, Message, Menu) only
                // while PendingCount is positive, and otherwise just Call and Back.
                if (PendingCount > 0)
                {
                    labels.Add(SettingsLoader.SelectText);
                    labels.Add(SettingsLoader.MoveText);
                    labels.Add(SettingsLoader.DeleteText);
                    labels.Add(SettingsLoader.CallText);
                    labels.Add(SettingsLoader.MessageText);
                    labels.Add(SettingsLoader.MenuText);
                }
                else
                {
                    labels.Add(SettingsLoader.CallText);
                    labels.Add(SettingsLoader.BackText);
                }
            }
            else if (kind == Indexer.Kind.Group)
            {
                if (PendingCount > 0)
                {
                    labels.Add(SettingsLoader.SelectText);
                    labels.Add(SettingsLoader.CallText);
                    labels.Add(SettingsLoader.MessageText);
                    labels.Add(SettingsLoader.MenuText);
                }
                else
                {
                    labels.Add(SettingsLoader.CallText);
                    labels.Add(SettingsLoader.BackText);
                }
            }
            else
            {
                // Any kind that is not above Group and is neither Main nor Group gets a single
                // Back label.
                labels.Add(SettingsLoader.BackText);
            }

            int position;
            // The header rows go into Indexer.AlphaItems, and position receives the row bottom,
            // which equals BoundsSize.Height - CellRegion.Height whatever the label count.
            BuildRowRecords(ref Indexer.AlphaItems, ref labels, out position);
            // The records keep their own references to the label strings, so trimming and clearing
            // the temporary list leaves item.Label intact.
            TrimItems(labels);
            ClearItems(labels);
            labels = null;
            indexTable[1] = position;
            // This registers the header kind with a scroll offset of 0 and a span of one item
            // height.
            ConfigureIndexer(BlockLocator, Indexer.Kind.Header, 0, ItemSize.Height);
        }

        // The menu rows of kind start at the offset and are size high.
        private static void ConfigureIndexer(Indexer locator, Indexer.Kind kind, int offset, int size)
        {
            // Scrolls and Spans share the same Indexer.ReadKind(kind) index, so each call
            // overwrites both values for that kind together.
            Indexer.Scrolls[Indexer.ReadKind(kind)] = offset;
            Indexer.Spans[Indexer.ReadKind(kind)] = size;
        }
    }
}
