/*
 * Paints a page's header band and related pieces into the off-screen target with GDI wrappers,
 * taking positions, alignments, colours and sizes from the FontLayoutLoader tables indexed by
 * layout slot. The RenderPage overloads first turn a page kind into a ViewMode, then the
 * four-argument form paints the band background, the title and the status bar in that order, and
 * can copy the result to the window. The text helpers measure a string and either centre it on its
 * baseline or switch to left alignment with clipping when it would not fit. DrawMenuItems and
 * DrawCellBorder both work in the target area to the right of BoardRegion.Width, so what one
 * leaves there the other can overwrite.
 */
namespace App
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /* ************************************************************************************************* */

    internal partial class MainForm2 : Form
    {
        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void BeginPage (nint hdc)
        {
           // The status bar is chosen from CurrentKind() at draw time and is drawn on whatever DC
           // the caller passes; RenderPage passes the target, so it lands in the band before any
           // redraw copy.
           DrawStatusBar (hdc, CurrentKind ());
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DrawStatusBar (nint hdc, Indexer.Kind kind)
        {
           // Back draws only when the previous kind was Phone, and then takes the alternate bitmap
           // below; every other kind besides Phone and Board draws nothing.
           if (kind == Indexer.Kind.Back)
           {
              if (PreviousKind () != Indexer.Kind.Phone)
                 return;
           }
           else if (kind != Indexer.Kind.Phone && kind != Indexer.Kind.Board)
           {
              return;
           }

           // Both bitmaps go to the point in layout row 8; only Board uses CellBitmap.
           if (kind == Indexer.Kind.Board)
              Canvas.DrawBitmap (hdc, FontLayoutLoader.Positions[8, 0], FontLayoutLoader.Positions[8, 1], CellSize.Width, CellSize.Height, CellBitmap, 0, 0, NativeGdi.RasterOp.SrcCopy);
           else
              Canvas.DrawBitmap (hdc, FontLayoutLoader.Positions[8, 0], FontLayoutLoader.Positions[8, 1], CellSizeAlt.Width, CellSizeAlt.Height, CellBitmapAlt, 0, 0, NativeGdi.RasterOp.SrcCopy);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DrawMenuItems (List<RankedItem> footerMenu, ViewMode mode)
        {
           // The mode's integer value is a column counted from 1, so x starts as that column's
           // left edge.
           int column = (int)mode;
           int x = CellRegion.Width * (column - 1);

           // An item that would run past the board is right-aligned to its column instead; with
           // CellRegion.Width 100, ItemSize.Width 150 and BoardRegion.Width 240, column 2 gives
           // 100, then 200 - 150 = 50, and finally 290 after the shift below.
           if (x + ItemSize.Width >= BoardRegion.Width)
              x = CellRegion.Width * column - ItemSize.Width;

           x += BoardRegion.Width;

           // Items stack upward so the last one ends one cell row above the bottom: height 480,
           // cell 60, item 40 and three items give y = 300, and the rows sit at 300, 340 and 380.
           int y = BoundsSize.Height - CellRegion.Height - ItemSize.Height * footerMenu.Count;

           NativeGdi.SelectObject (TargetHandle, ListFont);
           // The font and alignment from slot 4 are set once and apply to every label in the loop.
           NativeGdi.SetTextAlign (TargetHandle, FontLayoutLoader.Kinds[4]);

           for (int i = 0; i < footerMenu.Count; i++)
           {
              RankedItem item = footerMenu[i];

              // The selected bitmap may have its own size, but y still advances by
              // ItemSize.Height, so rows keep a fixed pitch.
              if (item.IsActive)
                 NativeGdi.BitBlt (TargetHandle, x, y, SelectedItemSize.Width, SelectedItemSize.Height, SelectedItemBitmap, 0, 0, NativeGdi.RasterOp.SrcCopy);
              else
                 NativeGdi.BitBlt (TargetHandle, x, y, ItemSize.Width, ItemSize.Height, ItemBitmap, 0, 0, NativeGdi.RasterOp.SrcCopy);

              NativeGdi.SetTextColor (TargetHandle, FontLayoutLoader.Outlines[4].Value);
              // The label sits at slot 4's baseline and vertical placement inside its item.
              NativeGdi.ExtTextOut (TargetHandle, x + FontLayoutLoader.Baselines[4], y + FontLayoutLoader.Placements[4, 1], 4u, IntPtr.Zero, item.Label, item.Label.Length, IntPtr.Zero);

              y += ItemSize.Height;
           }
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DrawCellBorder (nint mask, int x, int y, NativeGdi.NativeSize source, NativeGdi.NativeSize area)
        {
           // The shadow is offset by twice Scale in both directions.
           int shadow = Scale * 2;

           // When area equals source, it grows by the offset so the copied block also covers the
           // shifted mask; with Scale 2, a 32x32 source copies 36x36.
           if (source.Width == area.Width && source.Height == area.Height)
           {
              area.Width += shadow;
              area.Height += shadow;
           }

           // Makes a scratch copy of the target block to the right of the board, at the same y.
           NativeGdi.BitBlt (TargetHandle, x + BoardRegion.Width, y, area.Width, area.Height, TargetHandle, x, y, NativeGdi.RasterOp.SrcCopy);
           // ANDing the mask blackens the scratch copy where the mask is black and leaves it
           // unchanged where it is white, shifted by the shadow offset.
           NativeGdi.BitBlt (TargetHandle, x + BoardRegion.Width + shadow, y + shadow, source.Width, source.Height, mask, 0, 0, NativeGdi.RasterOp.SrcAnd);

           NativeGdi.BlendFunction blend = new NativeGdi.BlendFunction (160);
           // Scratch pixels line up with the target pixels they were copied from, so blending them
           // back leaves white-mask areas unchanged and darkens black-mask areas into a shadow.
           NativeGdi.AlphaBlend (TargetHandle, x + shadow, y + shadow, source.Width, source.Height, TargetHandle, x + BoardRegion.Width + shadow, y + shadow, source.Width, source.Height, blend);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RenderPage (ViewMode mode, bool redraw)
        {
           // Uses the current kind and start 0; the four-argument overload does the painting.
           RenderPage (CurrentKind (), mode, redraw, 0);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RenderPage (Indexer.Kind kind, bool redraw)
        {
           // Goes through the mapping overload so the kind picks its ViewMode.
           RenderPage (kind, redraw, 0);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RenderPage (Indexer.Kind kind, bool redraw, int start)
        {
           ViewMode mode;
           int index = 0;

           // An unmapped kind is replaced by KindAt(0), which maps to Contacts, so the loop makes
           // at most one retry.
           while (true)
           {
              switch (kind)
              {
                 case Indexer.Kind.Name:
                 case Indexer.Kind.Company:
                 case Indexer.Kind.Mobile:
                 case Indexer.Kind.Phone:
                 case Indexer.Kind.Email:
                 case Indexer.Kind.Address:
                 case Indexer.Kind.Birthday:
                 case Indexer.Kind.Notes:
                 case Indexer.Kind.Search:
                    mode = ViewMode.Contacts;
                    break;

                 case Indexer.Kind.CallLog:
                 case Indexer.Kind.Messages:
                    mode = ViewMode.History;
                    break;

                 case Indexer.Kind.Favorites:
                 case Indexer.Kind.SpeedDial:
                 case Indexer.Kind.Groups:
                 case Indexer.Kind.Recent:
                 case Indexer.Kind.Frequent:
                    mode = ViewMode.Favorites;
                    break;

                 default:
                    kind = KindAt (index++);
                    continue;
              }
              break;
           }

           RenderPage (kind, mode, redraw, start);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DrawTextCell (nint hdc, int x, int y, ref string text, FontLayoutLoader.LayoutSlot slot, int offset)
        {
           // The slot's integer value indexes every FontLayoutLoader table used here.
           int index = (int)slot;

           if (slot == FontLayoutLoader.LayoutSlot.Toolbar)
              NativeGdi.SelectObject (hdc, ToolbarFont);
           else
              NativeGdi.SelectObject (hdc, ItemFont);

           NativeGdi.SetTextColor (hdc, FontLayoutLoader.Outlines[index].Value);

           NativeGdi.NativeSize size;
           NativeGdi.GetTextExtentExPoint (hdc, text, text.Length, 0, IntPtr.Zero, IntPtr.Zero, out size);
           SizeF extent = new SizeF (size.Width, size.Height);

           // Bits 2 and 4 together are the Win32 centre alignment; with Widths 120, a 150-wide
           // text takes this branch and a 100-wide text is centred below.
           if ((FontLayoutLoader.Kinds[index] & 6) == 6 && FontLayoutLoader.Widths[index] < extent.Width)
           {
              // Clearing those bits leaves left alignment, so the text starts at the slot's
              // placement instead of its centre.
              NativeGdi.SetTextAlign (hdc, FontLayoutLoader.Kinds[index] & -7);

              x += FontLayoutLoader.Placements[index, 0];
              y += FontLayoutLoader.Placements[index, 1];

              // The clip box is the slot's width and height from the placed point, so the overflow
              // is cut at the right.
              NativeMethods.BoundsRect rect = new NativeMethods.BoundsRect (offset + x, y, offset + x + FontLayoutLoader.Widths[index], y + FontLayoutLoader.Heights[index]);
              NativeGdi.ExtTextOut (hdc, offset + x, y, 4u, ref rect, text, text.Length, IntPtr.Zero);
              return;
           }

           NativeGdi.SetTextAlign (hdc, FontLayoutLoader.Kinds[index]);
           // Text that fits is anchored at the slot's baseline with its configured alignment.
           NativeGdi.ExtTextOut (hdc, offset + x + FontLayoutLoader.Baselines[index], y + FontLayoutLoader.Placements[index, 1], 4u, IntPtr.Zero, text, text.Length, IntPtr.Zero);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DrawTextRun (nint hdc, byte style, FontLayoutLoader.FrameKind frame, uint color, int x, int y, object text, ref NativeMethods.BoundsRect rect, bool clip)
        {
           string value = (string)text;

           // A nonzero style first draws a copy in the frame's gradient colour: style 1 puts it
           // one Scale above, any other value one Scale below.
           if (style != 0)
           {
              int shadowY = (style == 1) ? y - Scale : y + Scale;

              NativeGdi.SetTextColor (hdc, FontLayoutLoader.Gradients[(int)frame].Value);

              if (clip)
                 NativeGdi.ExtTextOut (hdc, x, shadowY, 4u, ref rect, value, value.Length, IntPtr.Zero);
              else
                 NativeGdi.ExtTextOut (hdc, x, shadowY, 4u, IntPtr.Zero, value, value.Length, IntPtr.Zero);
           }

           // The main text is drawn last so it covers the shadow copy.
           NativeGdi.SetTextColor (hdc, color);

           if (clip)
              NativeGdi.ExtTextOut (hdc, x, y, 4u, ref rect, value, value.Length, IntPtr.Zero);
           else
              NativeGdi.ExtTextOut (hdc, x, y, 4u, IntPtr.Zero, value, value.Length, IntPtr.Zero);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DrawColumnHeader (nint hdc, ref string text, FontLayoutLoader.LayoutSlot slot, int offset)
        {
           int left;
           int top = FontLayoutLoader.Placements[0, 1];
           // The clip box runs from slot 0's position to the backdrop's far corner and is narrowed
           // below for the Header slot.
           NativeMethods.BoundsRect rect = new NativeMethods.BoundsRect (offset + FontLayoutLoader.Positions[0, 0], FontLayoutLoader.Positions[0, 1], offset + BackdropSize.Width, BackdropSize.Height);

           NativeGdi.SelectObject (hdc, HeaderFont);

           // Without centre alignment the title is drawn at slot 0's baseline with no measuring.
           if ((FontLayoutLoader.Kinds[0] & 6) != 6)
           {
              NativeGdi.SetTextAlign (hdc, FontLayoutLoader.Kinds[0]);
              left = FontLayoutLoader.Baselines[0];
           }
           else
           {
              NativeGdi.NativeSize size;
              NativeGdi.GetTextExtentExPoint (hdc, text, text.Length, 0, IntPtr.Zero, IntPtr.Zero, out size);
              SizeF extent = new SizeF (size.Width, size.Height);

              // left is the first x the text may use beside whatever the slot reserves.
              switch (slot)
              {
                 case FontLayoutLoader.LayoutSlot.Toolbar:
                    left = FontLayoutLoader.Positions[1, 0] + FooterSize.Width + Padding;
                    break;
                 case FontLayoutLoader.LayoutSlot.Header:
                    // With BackdropSize.Width 480, Positions[Header,0] 400 and Padding 8, left is
                    // 88.
                    left = BackdropSize.Width - FontLayoutLoader.Positions[(int)slot, 0] + Padding;
                    break;
                 default:
                    left = Padding;
                    break;
              }

              // Centring on the baseline would start the text left of left; with left 88 and
              // baseline 240, a 200-wide text stays centred (188 ≤ 240), but a 320-wide one (248 >
              // 240) does not.
              if (left + extent.Width / 2f > FontLayoutLoader.Baselines[0])
              {
                 NativeGdi.SetTextAlign (hdc, FontLayoutLoader.Kinds[0] & -7);

                 if (slot == FontLayoutLoader.LayoutSlot.Header)
                 {
                    // This mirrors the margin so the right edge ends at Positions[Header,0] minus
                    // Padding: the 320-wide text gets left 72 and spans 72 to 392, and a 400-wide
                    // one is clamped to 8.
                    left = BackdropSize.Width - (left + (int)extent.Width);
                    if (left < Padding)
                       left = Padding;
                    // The clip edge is the same 392, so clamped text is cut there.
                    rect.Right = offset + FontLayoutLoader.Positions[(int)slot, 0] - Padding;
                 }
              }
              else
              {
                 NativeGdi.SetTextAlign (hdc, FontLayoutLoader.Kinds[0]);
                 left = FontLayoutLoader.Baselines[0];
              }
           }

           // Slot 0's thickness acts as the shadow style and the title is always clipped to rect.
           DrawTextRun (hdc, FontLayoutLoader.Thicknesses[0], FontLayoutLoader.FrameKind.Normal, FontLayoutLoader.Outlines[0].Value, offset + left, top, text, ref rect, true);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DrawPageFooter (bool selected, int x)
        {
           // Blitting the header bitmap over the whole band erases what was painted there before,
           // so it must come first.
           NativeGdi.BitBlt (TargetHandle, x, 0, BackdropSize.Width, BackdropSize.Height, HeaderBitmap, 0, 0, NativeGdi.RasterOp.SrcCopy);

           if (!selected)
              return;

           // Mask then paint: the AND clears the marker's shape and the OR (SourcePaint) adds the
           // footer colours into it.
           NativeGdi.BitBlt (TargetHandle, x, 0, FooterSize.Width, FooterSize.Height, MarkerBitmap, 0, 0, NativeGdi.RasterOp.SrcAnd);
           NativeGdi.BitBlt (TargetHandle, x, 0, FooterSize.Width, FooterSize.Height, FooterBitmap, 0, 0, NativeGdi.RasterOp.SourcePaint);
        }

      /* ************************************************************************************************* */

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DrawPageNumber (int x)
        {
           // Same erase as the footer, followed by the selected-page marker.
           NativeGdi.BitBlt (TargetHandle, x, 0, BackdropSize.Width, BackdropSize.Height, HeaderBitmap, 0, 0, NativeGdi.RasterOp.SrcCopy);

           // The marker is placed at layout row 2's x inside the band and uses the same AND and OR
           // pairing.
           int left = x + FontLayoutLoader.Positions[2, 0];

           NativeGdi.BitBlt (TargetHandle, left, 0, MarginRegion.Width, MarginRegion.Height, SelectedPageBitmap, 0, 0, NativeGdi.RasterOp.SrcAnd);
           NativeGdi.BitBlt (TargetHandle, left, 0, MarginRegion.Width, MarginRegion.Height, PageNumberBitmap, 0, 0, NativeGdi.RasterOp.SourcePaint);
        }

      /* ************************************************************************************************* */

        // Kinds from Name on are the contact pages, so an unknown kind falls back to Name.
        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Indexer.Kind KindAt (int index)
        {
           return (Indexer.Kind)((int)Indexer.Kind.Name + index);
        }

      /* ************************************************************************************************* */

        /// <summary>
        /// Draws the header band of the page at start in the target: Contacts marks the footer,
        /// History the page number, then the title and the status bar. A redraw copies the band
        /// to the window.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RenderPage (Indexer.Kind kind, ViewMode mode, bool redraw, int start)
        {
           // Favorites gets the plain band with no marker.
           if (mode == ViewMode.History)
              DrawPageNumber (start);
           else
              DrawPageFooter (mode == ViewMode.Contacts, start);

           // The title is taken into a local so the ref argument never touches the setting.
           string title = SettingsLoader.HeaderTitle;
           DrawColumnHeader (TargetHandle, ref title, FontLayoutLoader.LayoutSlot.Header, start);
           BeginPage (TargetHandle);

           // The band is copied from the target at start to the window origin only when a redraw
           // is requested.
           if (redraw)
              Canvas.DrawBitmap (WindowHandle, 0, 0, BackdropSize.Width, BackdropSize.Height, TargetHandle, start, 0, NativeGdi.RasterOp.SrcCopy);
        }
    }
}
