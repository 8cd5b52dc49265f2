using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace App
{
    internal partial class MainForm2 : System.Windows.Forms.Form
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool DrawTextRuns(object text, object caption, MainForm.ViewMode mode, bool showForm, bool copyBackground, object inputValue, ref string[] buttons)
        {
            // These codes select how each ayr blit combines source and destination; SourceCopy
            // overwrites, SourceAnd masks and SourcePaint adds the coloured layer on top of the
            // mask.
            const Codec.DrawMode SourceCopy = (Codec.DrawMode)13369376;
            const Codec.DrawMode SourcePaint = (Codec.DrawMode)15597702;
            const Codec.DrawMode SourceAnd = (Codec.DrawMode)8913094;

            List<short> breaks = new List<short>();
            int parsedCount = 0;
            int shadowOffset = Scale * 2;
            Indexer.ParseFieldIndices(TargetHandle, ref breaks, text, ListFont, FontLayoutLoader.Widths[16], ref parsedCount, FontLayoutLoader.Flags[16]);
            // breaks holds the start offset of each wrapped run plus an end offset, so N+1 entries
            // give N text lines; clq frees the list after the runs are drawn.
            int lineCount = cln(breaks) - 1;

            switch (mode)
            {
                case (MainForm.ViewMode)3:
                    // Two extra rows make room below the text for the input box placed at
                    // inputPos.
                    lineCount += 2;
                    break;
                case (MainForm.ViewMode)4:
                    // With no buttons, mode 4 returns false before anything is drawn, so the board
                    // is left untouched.
                    if (buttons == null || buttons.Length <= 0)
                        return false;
                    // The footer row is dropped and replaced by the stacked button rows, rounded
                    // up to whole rows. Example: three 40-pixel buttons with 25-pixel rows give
                    // 120/25 = 4 remainder 20, so 5 rows.
                    lineCount--;
                    int buttonHeightTotal = TabSize.bbi * buttons.Length;
                    lineCount += buttonHeightTotal / CharSize.bbi;
                    if (buttonHeightTotal % CharSize.bbi > 0)
                        lineCount++;
                    break;
            }

            int left = cqm(FontLayoutLoader.Positions, 16, 0);
            int top = cqm(FontLayoutLoader.Positions, 16, 1) + BackdropSize.bbi;
            // The popup is composed in a scratch area one BoardRegion width to the right and
            // copied back to left only at the end, so partial passes are never seen.
            int contentLeft = BoardRegion.bbh + left;
            int height;

            // This seeds the target with the current window so the scratch area starts from the
            // visible board.
            if (copyBackground)
                ayr(Canvas, TargetHandle, 0, 0, BoardRegion.bbh, BoardRegion.bbi, WindowHandle, 0, 0, SourceCopy);

            int y = top;
            if (FontLayoutLoader.HasBorder)
            {
                // shadow pass
                ayr(Canvas, TargetHandle, contentLeft, y, GlyphSize.bbh + shadowOffset, GlyphSize.bbi + shadowOffset, TargetHandle, left, y, SourceCopy);
                ayr(Canvas, TargetHandle, contentLeft + shadowOffset, y + shadowOffset, GlyphSize.bbh, GlyphSize.bbi, HighlightHandle, 0, 0, SourceAnd);
                y += GlyphSize.bbi;
                for (int shadowLine = 0; shadowLine < lineCount; shadowLine++)
                {
                    // This stops adding rows while there is still room for the footer inside
                    // BoundsSize, so long text is cut off instead of running past the bottom edge.
                    // The same rule holds in the main pass, so the shadow and the popup stay the
                    // same height.
                    if (y + CharSize.bbi + SpaceSize.bbi >= BoundsSize.bbi)
                        break;
                    ayr(Canvas, TargetHandle, contentLeft, y + shadowOffset, CharSize.bbh + shadowOffset, CharSize.bbi, TargetHandle, left, y + shadowOffset, SourceCopy);
                    ayr(Canvas, TargetHandle, contentLeft + shadowOffset, y + shadowOffset, CharSize.bbh, CharSize.bbi, UnderlineHandle, 0, 0, SourceAnd);
                    y += CharSize.bbi;
                }
                ayr(Canvas, TargetHandle, contentLeft, y + shadowOffset, SpaceSize.bbh + shadowOffset, SpaceSize.bbi, TargetHandle, left, y + shadowOffset, SourceCopy);
                ayr(Canvas, TargetHandle, contentLeft + shadowOffset, y + shadowOffset, SpaceSize.bbh, SpaceSize.bbi, StrikeHandle, 0, 0, SourceAnd);
                y += SpaceSize.bbi;
                height = y - top;
                Codec.Brush shadowBlend = new Codec.Brush(160);
                Codec.azj(TargetHandle, left + shadowOffset, top + shadowOffset, CharSize.bbh, height, TargetHandle, contentLeft + shadowOffset, top + shadowOffset, CharSize.bbh, height, shadowBlend);
            }

            // The main pass restarts at top and draws over the shadow, with each piece copied from
            // the board, masked, then painted.
            y = top;
            ayr(Canvas, TargetHandle, contentLeft, y, GlyphSize.bbh, GlyphSize.bbi, TargetHandle, left, y, SourceCopy);
            ayr(Canvas, TargetHandle, contentLeft, y, GlyphSize.bbh, GlyphSize.bbi, HighlightHandle, 0, 0, SourceAnd);
            ayr(Canvas, TargetHandle, contentLeft, y, GlyphSize.bbh, GlyphSize.bbi, BorderHandle, 0, 0, SourcePaint);
            y += GlyphSize.bbi;
            for (int line = 0; line < lineCount; line++)
            {
                if (y + CharSize.bbi + SpaceSize.bbi >= BoundsSize.bbi)
                    break;
                ayr(Canvas, TargetHandle, contentLeft, y, CharSize.bbh, CharSize.bbi, TargetHandle, left, y, SourceCopy);
                ayr(Canvas, TargetHandle, contentLeft, y, CharSize.bbh, CharSize.bbi, UnderlineHandle, 0, 0, SourceAnd);
                ayr(Canvas, TargetHandle, contentLeft, y, CharSize.bbh, CharSize.bbi, ErrorHandle, 0, 0, SourcePaint);
                y += CharSize.bbi;
            }
            // footerTop anchors the buttons below and is the bottom of the text clip rectangle.
            int footerTop = y;
            ayr(Canvas, TargetHandle, contentLeft, y, SpaceSize.bbh, SpaceSize.bbi, TargetHandle, left, y, SourceCopy);
            ayr(Canvas, TargetHandle, contentLeft, y, SpaceSize.bbh, SpaceSize.bbi, StrikeHandle, 0, 0, SourceAnd);
            ayr(Canvas, TargetHandle, contentLeft, y, SpaceSize.bbh, SpaceSize.bbi, FrameHandle, 0, 0, SourcePaint);
            y += SpaceSize.bbi;
            height = y - top;

            int selLeft = 0, selTop = 0, selRight = 0, selBottom = 0;
            int viewLeft = 0, viewTop = 0, viewRight = 0, viewBottom = 0;

            // Full opacity needs only a plain copy; any other value blends the composed popup over
            // the board.
            if (FontLayoutLoader.Opacity != 255)
            {
                Codec.Brush blend = new Codec.Brush(FontLayoutLoader.Opacity);
                Codec.azj(TargetHandle, left, top, CharSize.bbh, height, TargetHandle, contentLeft, top, CharSize.bbh, height, blend);
            }
            else
            {
                ayr(Canvas, TargetHandle, left, top, CharSize.bbh, height, TargetHandle, contentLeft, top, SourceCopy);
            }

            IntPtr[] normalDcs = null;
            IntPtr[] pressedDcs = null;
            IntPtr[] normalBitmaps = null;
            IntPtr[] pressedBitmaps = null;

            switch (mode)
            {
                case (MainForm.ViewMode)0:
                case (MainForm.ViewMode)1:
                case (MainForm.ViewMode)3:
                    if (mode == (MainForm.ViewMode)1)
                    {
                        viewLeft = left + cqm(FontLayoutLoader.Positions, 18, 0);
                        viewTop = footerTop + cqm(FontLayoutLoader.Positions, 18, 1);
                    }
                    else
                    {
                        selLeft = left + cqm(FontLayoutLoader.Positions, 19, 0);
                        selTop = footerTop + cqm(FontLayoutLoader.Positions, 19, 1);
                        ayr(Canvas, TargetHandle, selLeft, selTop, IndentSize.bbh, IndentSize.bbi, TertiaryDc, 0, 0, SourceCopy);
                        // Every fixed element is drawn twice, once at its visible position and
                        // once BoardRegion.bbh to the right. This keeps the scratch copy in step
                        // with the visible one; mirrorRect does the same for the text.
                        ayr(Canvas, TargetHandle, selLeft + BoardRegion.bbh, selTop, IndentSize.bbh, IndentSize.bbi, TertiaryDc, 0, 0, SourceCopy);
                        // sel* and view* are the touch rectangles handed to the form. They stay
                        // zero when a mode does not use them.
                        selRight = selLeft + TabSize.bbh;
                        selBottom = selTop + IndentSize.bbi;
                        viewLeft = left + cqm(FontLayoutLoader.Positions, 17, 0);
                        viewTop = footerTop + cqm(FontLayoutLoader.Positions, 17, 1);
                    }
                    ayr(Canvas, TargetHandle, viewLeft, viewTop, TabSize.bbh, TabSize.bbi, FallbackHandle, 0, 0, SourceCopy);
                    ayr(Canvas, TargetHandle, viewLeft + BoardRegion.bbh, viewTop, TabSize.bbh, TabSize.bbi, FallbackHandle, 0, 0, SourceCopy);
                    viewRight = viewLeft + TabSize.bbh;
                    viewBottom = viewTop + TabSize.bbi;
                    break;
                case (MainForm.ViewMode)4:
                    {
                        // Buttons are the line width less a margin of 5 Scale units on each side;
                        // the result is relative here and made absolute at viewRight += viewLeft.
                        viewRight = CharSize.bbh - Scale * 10;
                        string normalName = AppStrings.Resources2.byz(18340);
                        string lastName = AppStrings.Resources2.byz(18384);
                        string pressedName = AppStrings.Resources2.byz(18436);
                        IntPtr normalImage = ScratchHandle;
                        IntPtr lastImage = ScratchHandle;
                        IntPtr pressedImage = ScratchHandle;
                        IntPtr normalImageOld = ScratchHandle;
                        IntPtr lastImageOld = ScratchHandle;
                        IntPtr pressedImageOld = ScratchHandle;
                        Codec.ControlHandle buttonSize = default(Codec.ControlHandle);
                        buttonSize.bbh = viewRight;
                        normalImage = ResolveHandle(ref normalImageOld, ref buttonSize, FallbackHandle, ref normalName);
                        lastImage = ResolveHandle(ref lastImageOld, ref buttonSize, FallbackHandle, ref lastName);
                        pressedImage = ResolveHandle(ref pressedImageOld, ref buttonSize, FallbackHandle, ref pressedName);

                        // There is one more slot than there are buttons. The final slot gets the
                        // lastImage face and the SettingsLoader.xc label.
                        normalDcs = new IntPtr[buttons.Length + 1];
                        pressedDcs = new IntPtr[buttons.Length + 1];
                        normalBitmaps = new IntPtr[buttons.Length + 1];
                        pressedBitmaps = new IntPtr[buttons.Length + 1];

                        viewLeft = left + Scale * 5;
                        // The buttons are stacked upward from the footer so that the last slot
                        // lands in the footer row.
                        viewTop = footerTop - TabSize.bbi * buttons.Length;
                        y = viewTop;
                        NativeMethods.BoundsRect textRect = default(NativeMethods.BoundsRect);
                        int textCenter = buttonSize.bbh / 2;

                        for (int index = 0; index <= buttons.Length; index++)
                        {
                            normalDcs[index] = Codec.aze(normalImage);
                            normalBitmaps[index] = Codec.azd(normalImage, buttonSize.bbh, buttonSize.bbi);
                            normalBitmaps[index] = Codec.azm(normalDcs[index], normalBitmaps[index]);
                            Codec.azv(normalDcs[index], 1);
                            Codec.azp(normalDcs[index], 6);

                            // The pressed face is drawn into its own DC so the form can swap faces
                            // without redrawing the text.
                            pressedDcs[index] = Codec.aze(normalImage);
                            pressedBitmaps[index] = Codec.azd(normalImage, buttonSize.bbh, buttonSize.bbi);
                            pressedBitmaps[index] = Codec.azm(pressedDcs[index], pressedBitmaps[index]);
                            Codec.azv(pressedDcs[index], 1);
                            Codec.azp(pressedDcs[index], 6);

                            IntPtr normalFont = clo(FontLayoutLoader.Fonts[17]);
                            IntPtr pressedFont = clo(FontLayoutLoader.Fonts[17]);
                            normalFont = Codec.azm(normalDcs[index], normalFont);
                            pressedFont = Codec.azm(pressedDcs[index], pressedFont);

                            if (index < buttons.Length)
                            {
                                ayr(Canvas, normalDcs[index], 0, 0, buttonSize.bbh, buttonSize.bbi, normalImage, 0, 0, SourceCopy);
                                ayr(Canvas, pressedDcs[index], 0, 0, buttonSize.bbh, buttonSize.bbi, pressedImage, 0, 0, SourceCopy);
                                DrawTextRun(normalDcs[index], FontLayoutLoader.Thicknesses[2], (FontLayoutLoader.FrameKind)2, FontLayoutLoader.Outlines[17].baz, textCenter, cqm(FontLayoutLoader.Placements, 17, 1), buttons[index], ref textRect, false);
                                DrawTextRun(pressedDcs[index], FontLayoutLoader.Thicknesses[2], (FontLayoutLoader.FrameKind)3, FontLayoutLoader.Fills[17].baz, textCenter, cqm(FontLayoutLoader.Placements, 17, 1), buttons[index], ref textRect, false);
                            }
                            else
                            {
                                ayr(Canvas, normalDcs[index], 0, 0, buttonSize.bbh, buttonSize.bbi, lastImage, 0, 0, SourceCopy);
                                ayr(Canvas, pressedDcs[index], 0, 0, buttonSize.bbh, buttonSize.bbi, pressedImage, 0, 0, SourceCopy);
                                DrawTextRun(normalDcs[index], FontLayoutLoader.Thicknesses[4], (FontLayoutLoader.FrameKind)4, FontLayoutLoader.Outlines[19].baz, textCenter, cqm(FontLayoutLoader.Placements, 19, 1), SettingsLoader.xc, ref textRect, false);
                                DrawTextRun(pressedDcs[index], FontLayoutLoader.Thicknesses[4], (FontLayoutLoader.FrameKind)5, FontLayoutLoader.Fills[19].baz, textCenter, cqm(FontLayoutLoader.Placements, 19, 1), SettingsLoader.xc, ref textRect, false);
                            }

                            // The fonts are freed on every pass; the DCs and bitmaps live on until
                            // after the form closes, because the form receives them.
                            FreeHandleSafe(ref normalFont);
                            FreeHandleSafe(ref pressedFont);
                            ayr(Canvas, TargetHandle, viewLeft, y, buttonSize.bbh, buttonSize.bbi, normalDcs[index], 0, 0, SourceCopy);
                            y += buttonSize.bbi;
                        }

                        FreeHandleTriple(ref normalImage, ref normalImageOld, ref ScratchHandle);
                        FreeHandleTriple(ref lastImage, ref lastImageOld, ref ScratchHandle);
                        FreeHandleTriple(ref pressedImage, ref pressedImageOld, ref ScratchHandle);
                        viewRight += viewLeft;
                        viewBottom = viewTop + TabSize.bbi;
                    }
                    break;
            }

            contentLeft = cqm(FontLayoutLoader.Placements, 16, 0) + left;
            // The text is clipped to the line width and stops at footerTop, so runs never draw
            // over the footer or the buttons.
            NativeMethods.BoundsRect lineRect = new NativeMethods.BoundsRect(contentLeft, top + GlyphSize.bbi + cqm(FontLayoutLoader.Placements, 16, 1), contentLeft + FontLayoutLoader.Widths[16], footerTop);
            NativeMethods.BoundsRect mirrorRect = new NativeMethods.BoundsRect(lineRect);
            mirrorRect.Left += BoardRegion.bbh;
            mirrorRect.Right += BoardRegion.bbh;

            Codec.azm(TargetHandle, ResetHandle);
            Codec.azp(TargetHandle, FontLayoutLoader.Kinds[16]);
            Codec.azs(TargetHandle, FontLayoutLoader.Outlines[16].baz);
            contentLeft = FontLayoutLoader.Baselines[16] + left;
            y = lineRect.Top;

            for (int run = 0; run < cln(breaks) - 1; run++)
            {
                int runLength = breaks[run + 1] - breaks[run];
                // Two separator strings are stripped from each run before it is measured and
                // drawn.
                string runText = (string)cka(cka(cqn(text, breaks[run], runLength), AppStrings.Resources2.byz(18484), ""), AppStrings.Resources2.byz(18490), "");
                Codec.azq(TargetHandle, contentLeft, y, 4u, ref lineRect, runText, clp(runText), IntPtr.Zero);
                Codec.azq(TargetHandle, contentLeft + BoardRegion.bbh, y, 4u, ref mirrorRect, runText, clp(runText), IntPtr.Zero);
                y += CharSize.bbi;
            }
            clq(breaks);

            Codec.Header inputPos = new Codec.Header(0, 0);
            Codec.ControlHandle inputSize = new Codec.ControlHandle(0, 0);
            if (mode == (MainForm.ViewMode)3)
            {
                // The input box sits one row below the last text run, inside the two extra rows
                // reserved for mode 3.
                inputPos.bbp((ushort)(left + Scale * 5), (ushort)(y + CharSize.bbi));
                inputSize.bbj(CharSize.bbh - Scale * 10, CharSize.bbi);
            }

            // This starts as true; the form may clear it, and without the form the call reports
            // true.
            Aborted = true;

            if (showForm)
            {
                int frameWidth = CharSize.bbh + Scale * 2;
                int frameHeight = height + Scale * 2;
                MainForm form = new MainForm(false, mode, (string)caption, ref inputPos, ref inputSize, ref normalDcs, ref pressedDcs);
                try
                {
                    form.statusText = (string)text;
                    if (mode == (MainForm.ViewMode)3)
                        col(form.inputBox, inputValue);
                    form.viewBounds = new NativeMethods.BoundsRect(viewLeft, viewTop, viewRight, viewBottom);
                    form.selectionBounds = new NativeMethods.BoundsRect(selLeft, selTop, selRight, selBottom);
                    cqs((Indexer.Kind)28);
                    // The frame is 2 Scale units larger than the popup in each direction, to allow
                    // for the shadow offset.
                    ayr(WindowHandle, left, top, frameWidth, frameHeight, BoardRegion.bbh, 5, true, true);
                    ayr(Canvas, WindowHandle, 0, 0, BoardRegion.bbh, PaddingSize.bbi, TargetHandle, 0, 0, SourceCopy);
                    clc(form);
                    cqs((Indexer.Kind)11);
                    cld(form);
                }
                finally
                {
                    // The finally block makes sure cle runs for the form even when showing it
                    // throws.
                    if (form != null)
                        cle(form);
                }
                chz();
            }

            // Only mode 4 allocates these arrays. Both arrays have buttons.Length + 1 slots, so
            // one index covers the normal and pressed handles.
            if (pressedDcs != null)
            {
                for (int slot = 0; slot < normalDcs.Length; slot++)
                {
                    FreeHandleTriple(ref normalDcs[slot], ref normalBitmaps[slot], ref ScratchHandle);
                    FreeHandleTriple(ref pressedDcs[slot], ref pressedBitmaps[slot], ref ScratchHandle);
                }
            }

            cht();
            return Aborted;
        }
    }
}
