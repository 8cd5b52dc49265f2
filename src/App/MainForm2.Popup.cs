/*
 * Draws a skinned pop-up box into an offscreen device context and can then show it as a modal
 * form. ShowPopup wraps the text into runs and sizes the box from the run count and the mode. It
 * composes the header, body rows and footer in a scratch column BoardRegion.Width to the right of
 * the board, then copies or alpha-blends the result into place. Depending on the mode it adds
 * image buttons, a slot for an input box, or a stack of per-button device contexts whose normal
 * and pressed faces go to the form. The other helpers wrap it, copy the finished frame to the
 * window, pump messages and dispose objects, all through shared static handles such as
 * TargetHandle, WindowHandle and Aborted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace App
{
    internal partial class MainForm2 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns false at once when mode 4 gets no buttons, and otherwise returns whatever
        /// Aborted holds at the end. Every blit goes through the static device contexts, so
        /// TargetHandle, WindowHandle and the skin handles must be ready before the call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool ShowPopup(object text, object caption, MainForm.ViewMode mode, bool showForm, bool copyBackground, object inputValue, ref string[] buttons)
        {
            // These codes select how each blit combines source and destination; SourceCopy
            // overwrites, SourceAnd masks and SourcePaint adds the coloured layer on top of the
            // mask.
            const NativeGdi.RasterOp SourceCopy = NativeGdi.RasterOp.SourceCopy;
            const NativeGdi.RasterOp SourcePaint = NativeGdi.RasterOp.SourcePaint;
            const NativeGdi.RasterOp SourceAnd = NativeGdi.RasterOp.SourceAnd;

            List<short> breaks = new List<short>();
            int parsedCount = 0;
            // This offset matches the Scale * 2 margin added to frameWidth and frameHeight below,
            // so a shadow drawn this far down and right still falls inside the copied frame.
            int shadowOffset = Scale * 2;
            // breaks and parsedCount are filled through ref. The wrap width is Widths[16], the
            // same width the text clip rectangle uses later.
            Indexer.ParseFieldIndices(TargetHandle, ref breaks, text, ListFont, FontLayoutLoader.Widths[16], ref parsedCount, FontLayoutLoader.Flags[16]);
            // breaks holds the start offset of each wrapped run plus an end offset, so N+1 entries
            // give N text lines; ClearItems empties the list after the runs are drawn.
            int lineCount = Indexer.ItemCount(breaks) - 1;

            // Mode 3 reserves two extra rows for the input box placed under the last text line.
            // Mode 4 gives up one row and adds enough rows to hold the stacked buttons, rounded
            // up. For example, with TabSize.Height 30, three buttons and CharSize.Height 20, 90 /
            // 20 gives 4 with a remainder of 10, so 5 rows are added.
            switch (mode)
            {
                case (MainForm.ViewMode)3:
                    lineCount += 2;
                    break;
                case (MainForm.ViewMode)4:
                    // A null or empty button list leaves the screen untouched, because nothing has
                    // been drawn yet.
                    if (buttons == null || buttons.Length <= 0)
                        return false;
                    lineCount--;
                    int buttonHeightTotal = TabSize.Height * buttons.Length;
                    lineCount += buttonHeightTotal / CharSize.Height;
                    if (buttonHeightTotal % CharSize.Height > 0)
                        lineCount++;
                    break;
            }

            int left = Indexer.ReadPosition(FontLayoutLoader.Positions, 16, 0);
            int top = Indexer.ReadPosition(FontLayoutLoader.Positions, 16, 1) + BackdropSize.Height;
            // contentLeft is the scratch column. Each piece is composed there first and only then
            // copied or blended back to left.
            int contentLeft = BoardRegion.Width + left;
            int height;

            // Snapshots the window into TargetHandle, so the box is composed over what is
            // currently shown.
            if (copyBackground)
                Canvas.DrawBitmap(TargetHandle, 0, 0, BoardRegion.Width, BoardRegion.Height, WindowHandle, 0, 0, SourceCopy);

            int y = top;
            // In the shadow pass each piece copies the background at the same y into scratch and
            // then ANDs its mask in, shifted by shadowOffset, which darkens a mask-shaped area.
            // The whole column is then blended back over the visible area at 160 out of 255.
            if (FontLayoutLoader.HasBorder)
            {
                // shadow pass
                Canvas.DrawBitmap(TargetHandle, contentLeft, y, GlyphSize.Width + shadowOffset, GlyphSize.Height + shadowOffset, TargetHandle, left, y, SourceCopy);
                Canvas.DrawBitmap(TargetHandle, contentLeft + shadowOffset, y + shadowOffset, GlyphSize.Width, GlyphSize.Height, HighlightHandle, 0, 0, SourceAnd);
                y += GlyphSize.Height;
                for (int shadowLine = 0; shadowLine < lineCount; shadowLine++)
                {
                    // Stops adding rows when one more row plus the footer would reach
                    // BoundsSize.Height. A long text therefore gives a shorter box, and the lines
                    // that no longer fit are clipped at footerTop later.
                    if (y + CharSize.Height + SpaceSize.Height >= BoundsSize.Height)
                        break;
                    Canvas.DrawBitmap(TargetHandle, contentLeft, y + shadowOffset, CharSize.Width + shadowOffset, CharSize.Height, TargetHandle, left, y + shadowOffset, SourceCopy);
                    Canvas.DrawBitmap(TargetHandle, contentLeft + shadowOffset, y + shadowOffset, CharSize.Width, CharSize.Height, UnderlineHandle, 0, 0, SourceAnd);
                    y += CharSize.Height;
                }
                Canvas.DrawBitmap(TargetHandle, contentLeft, y + shadowOffset, SpaceSize.Width + shadowOffset, SpaceSize.Height, TargetHandle, left, y + shadowOffset, SourceCopy);
                Canvas.DrawBitmap(TargetHandle, contentLeft + shadowOffset, y + shadowOffset, SpaceSize.Width, SpaceSize.Height, StrikeHandle, 0, 0, SourceAnd);
                y += SpaceSize.Height;
                height = y - top;
                NativeGdi.BlendFunction shadowBlend = new NativeGdi.BlendFunction(160);
                NativeGdi.AlphaBlend(TargetHandle, left + shadowOffset, top + shadowOffset, CharSize.Width, height, TargetHandle, contentLeft + shadowOffset, top + shadowOffset, CharSize.Width, height, shadowBlend);
            }

            // The main pass rewrites the same scratch rows from the top. Its background copy now
            // takes in the shadow that was just blended into the visible area. The AND mask and
            // then the SourcePaint layer go on top.
            y = top;
            Canvas.DrawBitmap(TargetHandle, contentLeft, y, GlyphSize.Width, GlyphSize.Height, TargetHandle, left, y, SourceCopy);
            Canvas.DrawBitmap(TargetHandle, contentLeft, y, GlyphSize.Width, GlyphSize.Height, HighlightHandle, 0, 0, SourceAnd);
            Canvas.DrawBitmap(TargetHandle, contentLeft, y, GlyphSize.Width, GlyphSize.Height, BorderHandle, 0, 0, SourcePaint);
            y += GlyphSize.Height;
            for (int line = 0; line < lineCount; line++)
            {
                if (y + CharSize.Height + SpaceSize.Height >= BoundsSize.Height)
                    break;
                Canvas.DrawBitmap(TargetHandle, contentLeft, y, CharSize.Width, CharSize.Height, TargetHandle, left, y, SourceCopy);
                Canvas.DrawBitmap(TargetHandle, contentLeft, y, CharSize.Width, CharSize.Height, UnderlineHandle, 0, 0, SourceAnd);
                Canvas.DrawBitmap(TargetHandle, contentLeft, y, CharSize.Width, CharSize.Height, ErrorHandle, 0, 0, SourcePaint);
                y += CharSize.Height;
            }
            // Buttons, input placement and the bottom of the text clip are all measured from
            // footerTop.
            int footerTop = y;
            Canvas.DrawBitmap(TargetHandle, contentLeft, y, SpaceSize.Width, SpaceSize.Height, TargetHandle, left, y, SourceCopy);
            Canvas.DrawBitmap(TargetHandle, contentLeft, y, SpaceSize.Width, SpaceSize.Height, StrikeHandle, 0, 0, SourceAnd);
            Canvas.DrawBitmap(TargetHandle, contentLeft, y, SpaceSize.Width, SpaceSize.Height, FrameHandle, 0, 0, SourcePaint);
            y += SpaceSize.Height;
            // height spans the header, the rows actually drawn and the footer. Both the final
            // blend and the frame size use it.
            height = y - top;

            int selLeft = 0, selTop = 0, selRight = 0, selBottom = 0;
            int viewLeft = 0, viewTop = 0, viewRight = 0, viewBottom = 0;

            // Below 255 the scratch column is blended over the visible area so the background
            // shows through. At 255 it is a plain copy. Only CharSize.Width columns are moved, so
            // the body width sets the box width.
            if (FontLayoutLoader.Opacity != 255)
            {
                NativeGdi.BlendFunction blend = new NativeGdi.BlendFunction(FontLayoutLoader.Opacity);
                NativeGdi.AlphaBlend(TargetHandle, left, top, CharSize.Width, height, TargetHandle, contentLeft, top, CharSize.Width, height, blend);
            }
            else
            {
                Canvas.DrawBitmap(TargetHandle, left, top, CharSize.Width, height, TargetHandle, contentLeft, top, SourceCopy);
            }

            // These arrays stay null outside mode 4. MainForm receives them by ref, and the
            // cleanup at the end checks pressedDcs to decide whether anything needs freeing.
            IntPtr[] normalDcs = null;
            IntPtr[] pressedDcs = null;
            IntPtr[] normalBitmaps = null;
            IntPtr[] pressedBitmaps = null;

            switch (mode)
            {
                // Warning only gets the view button, at position 18. Question and mode 3 also get
                // the selection image at 19, with the view button at 17. Offsets are added to left
                // and footerTop, so the buttons move with the box height.
                case MainForm.ViewMode.Question:
                case MainForm.ViewMode.Warning:
                case (MainForm.ViewMode)3:
                    if (mode == MainForm.ViewMode.Warning)
                    {
                        viewLeft = left + Indexer.ReadPosition(FontLayoutLoader.Positions, 18, 0);
                        viewTop = footerTop + Indexer.ReadPosition(FontLayoutLoader.Positions, 18, 1);
                    }
                    else
                    {
                        selLeft = left + Indexer.ReadPosition(FontLayoutLoader.Positions, 19, 0);
                        selTop = footerTop + Indexer.ReadPosition(FontLayoutLoader.Positions, 19, 1);
                        Canvas.DrawBitmap(TargetHandle, selLeft, selTop, IndentSize.Width, IndentSize.Height, TertiaryDc, 0, 0, SourceCopy);
                        // Every fixed element is drawn twice, once at its visible position and
                        // once BoardRegion.Width to the right. This keeps the scratch copy in step
                        // with the visible one; mirrorRect does the same for the text.
                        Canvas.DrawBitmap(TargetHandle, selLeft + BoardRegion.Width, selTop, IndentSize.Width, IndentSize.Height, TertiaryDc, 0, 0, SourceCopy);
                        selRight = selLeft + IndentSize.Width;
                        selBottom = selTop + IndentSize.Height;
                        viewLeft = left + Indexer.ReadPosition(FontLayoutLoader.Positions, 17, 0);
                        viewTop = footerTop + Indexer.ReadPosition(FontLayoutLoader.Positions, 17, 1);
                    }
                    Canvas.DrawBitmap(TargetHandle, viewLeft, viewTop, TabSize.Width, TabSize.Height, FallbackHandle, 0, 0, SourceCopy);
                    Canvas.DrawBitmap(TargetHandle, viewLeft + BoardRegion.Width, viewTop, TabSize.Width, TabSize.Height, FallbackHandle, 0, 0, SourceCopy);
                    // These edges become viewBounds and selectionBounds on the form. For Warning
                    // the selection bounds stay all zero.
                    viewRight = viewLeft + TabSize.Width;
                    viewBottom = viewTop + TabSize.Height;
                    break;
                case (MainForm.ViewMode)4:
                    {
                        viewRight = CharSize.Width - Scale * 10;
                        string normalName = AppStrings.Resources2.byz(18340);
                        string lastName = AppStrings.Resources2.byz(18384);
                        string pressedName = AppStrings.Resources2.byz(18436);
                        // Each image and its old handle start as ScratchHandle and pass by ref
                        // into LoadButtonImage, together with buttonSize. The same trio is handed
                        // to FreeHandleTriple once the faces are built.
                        IntPtr normalImage = ScratchHandle;
                        IntPtr lastImage = ScratchHandle;
                        IntPtr pressedImage = ScratchHandle;
                        IntPtr normalImageOld = ScratchHandle;
                        IntPtr lastImageOld = ScratchHandle;
                        IntPtr pressedImageOld = ScratchHandle;
                        NativeGdi.NativeSize buttonSize = default(NativeGdi.NativeSize);
                        buttonSize.Width = viewRight;
                        normalImage = LoadButtonImage(ref normalImageOld, ref buttonSize, FallbackHandle, ref normalName);
                        lastImage = LoadButtonImage(ref lastImageOld, ref buttonSize, FallbackHandle, ref lastName);
                        pressedImage = LoadButtonImage(ref pressedImageOld, ref buttonSize, FallbackHandle, ref pressedName);

                        // There is one more slot than there are buttons. The final slot gets the
                        // lastImage face and the SettingsLoader.FooterButtonText label.
                        normalDcs = new IntPtr[buttons.Length + 1];
                        pressedDcs = new IntPtr[buttons.Length + 1];
                        normalBitmaps = new IntPtr[buttons.Length + 1];
                        pressedBitmaps = new IntPtr[buttons.Length + 1];

                        viewLeft = left + Scale * 5;
                        viewTop = footerTop - TabSize.Height * buttons.Length;
                        y = viewTop;
                        NativeMethods.BoundsRect textRect = default(NativeMethods.BoundsRect);
                        int textCenter = buttonSize.Width / 2;

                        // The bound is inclusive, so the loop also fills the extra footer slot.
                        for (int index = 0; index <= buttons.Length; index++)
                        {
                            // Each slot gets its own memory DC holding a bitmap compatible with
                            // normalImage. SelectObject returns the bitmap that was selected
                            // before, so normalBitmaps and pressedBitmaps end up holding each DC's
                            // original bitmap. Mode 1 is a transparent background, and alignment 6
                            // centres text on textCenter with a top reference point.
                            normalDcs[index] = NativeGdi.CreateCompatibleDC(normalImage);
                            normalBitmaps[index] = NativeGdi.CreateCompatibleBitmap(normalImage, buttonSize.Width, buttonSize.Height);
                            normalBitmaps[index] = NativeGdi.SelectObject(normalDcs[index], normalBitmaps[index]);
                            NativeGdi.SetBkMode(normalDcs[index], 1);
                            NativeGdi.SetTextAlign(normalDcs[index], 6);

                            pressedDcs[index] = NativeGdi.CreateCompatibleDC(normalImage);
                            pressedBitmaps[index] = NativeGdi.CreateCompatibleBitmap(normalImage, buttonSize.Width, buttonSize.Height);
                            pressedBitmaps[index] = NativeGdi.SelectObject(pressedDcs[index], pressedBitmaps[index]);
                            NativeGdi.SetBkMode(pressedDcs[index], 1);
                            NativeGdi.SetTextAlign(pressedDcs[index], 6);

                            IntPtr normalFont = FontLayoutLoader.Fonts[17].ToHfont();
                            IntPtr pressedFont = FontLayoutLoader.Fonts[17].ToHfont();
                            normalFont = NativeGdi.SelectObject(normalDcs[index], normalFont);
                            pressedFont = NativeGdi.SelectObject(pressedDcs[index], pressedFont);

                            // The normal and pressed faces get the same label, drawn with the
                            // outline colour and with the fill colour respectively.
                            if (index < buttons.Length)
                            {
                                Canvas.DrawBitmap(normalDcs[index], 0, 0, buttonSize.Width, buttonSize.Height, normalImage, 0, 0, SourceCopy);
                                Canvas.DrawBitmap(pressedDcs[index], 0, 0, buttonSize.Width, buttonSize.Height, pressedImage, 0, 0, SourceCopy);
                                DrawTextRun(normalDcs[index], FontLayoutLoader.Thicknesses[2], FontLayoutLoader.FrameKind.HeaderOutline, FontLayoutLoader.Outlines[17].Value, textCenter, Indexer.ReadPosition(FontLayoutLoader.Placements, 17, 1), buttons[index], ref textRect, false);
                                DrawTextRun(pressedDcs[index], FontLayoutLoader.Thicknesses[2], FontLayoutLoader.FrameKind.HeaderFill, FontLayoutLoader.Fills[17].Value, textCenter, Indexer.ReadPosition(FontLayoutLoader.Placements, 17, 1), buttons[index], ref textRect, false);
                            }
                            else
                            {
                                Canvas.DrawBitmap(normalDcs[index], 0, 0, buttonSize.Width, buttonSize.Height, lastImage, 0, 0, SourceCopy);
                                Canvas.DrawBitmap(pressedDcs[index], 0, 0, buttonSize.Width, buttonSize.Height, pressedImage, 0, 0, SourceCopy);
                                DrawTextRun(normalDcs[index], FontLayoutLoader.Thicknesses[4], FontLayoutLoader.FrameKind.FooterOutline, FontLayoutLoader.Outlines[19].Value, textCenter, Indexer.ReadPosition(FontLayoutLoader.Placements, 19, 1), SettingsLoader.FooterButtonText, ref textRect, false);
                                DrawTextRun(pressedDcs[index], FontLayoutLoader.Thicknesses[4], FontLayoutLoader.FrameKind.FooterFill, FontLayoutLoader.Fills[19].Value, textCenter, Indexer.ReadPosition(FontLayoutLoader.Placements, 19, 1), SettingsLoader.FooterButtonText, ref textRect, false);
                            }

                            // These are the handles SelectObject returned when the fonts were
                            // selected.
                            FreeHandleSafe(ref normalFont);
                            FreeHandleSafe(ref pressedFont);
                            // Only the normal face is blitted into the box. The pressed DCs are
                            // kept for the form to swap in.
                            Canvas.DrawBitmap(TargetHandle, viewLeft, y, buttonSize.Width, buttonSize.Height, normalDcs[index], 0, 0, SourceCopy);
                            y += buttonSize.Height;
                        }

                        FreeHandleTriple(ref normalImage, ref normalImageOld, ref ScratchHandle);
                        FreeHandleTriple(ref lastImage, ref lastImageOld, ref ScratchHandle);
                        FreeHandleTriple(ref pressedImage, ref pressedImageOld, ref ScratchHandle);
                        // viewBottom covers just TabSize.Height from viewTop, the height of one
                        // button.
                        viewRight += viewLeft;
                        viewBottom = viewTop + TabSize.Height;
                    }
                    break;
            }

            // contentLeft is reused as the left edge of the text clip area. lineRect runs from
            // under the header down to footerTop, so text cut off by the row limit is clipped
            // there.
            contentLeft = Indexer.ReadPosition(FontLayoutLoader.Placements, 16, 0) + left;
            NativeMethods.BoundsRect lineRect = new NativeMethods.BoundsRect(contentLeft, top + GlyphSize.Height + Indexer.ReadPosition(FontLayoutLoader.Placements, 16, 1), contentLeft + FontLayoutLoader.Widths[16], footerTop);
            NativeMethods.BoundsRect mirrorRect = new NativeMethods.BoundsRect(lineRect);
            mirrorRect.Left += BoardRegion.Width;
            mirrorRect.Right += BoardRegion.Width;

            // The font, alignment and colour are set once on TargetHandle and apply to every run
            // below.
            NativeGdi.SelectObject(TargetHandle, PopupFont);
            NativeGdi.SetTextAlign(TargetHandle, FontLayoutLoader.Kinds[16]);
            NativeGdi.SetTextColor(TargetHandle, FontLayoutLoader.Outlines[16].Value);
            contentLeft = FontLayoutLoader.Baselines[16] + left;
            y = lineRect.Top;

            for (int run = 0; run < Indexer.ItemCount(breaks) - 1; run++)
            {
                // Each run is the gap between neighbouring offsets. For breaks {0, 12, 30} the
                // runs are 12 characters from offset 0 and 18 from offset 12. Two marker strings
                // are removed from each run before it is drawn.
                int runLength = breaks[run + 1] - breaks[run];
                string runText = (string)NativeMethods.ReplaceText(NativeMethods.ReplaceText(Indexer.Slice(text, breaks[run], runLength), AppStrings.Resources2.byz(18484), ""), AppStrings.Resources2.byz(18490), "");
                // Option 4 is ETO_CLIPPED. Each run is drawn into the visible box and, through
                // mirrorRect, into the scratch copy.
                NativeGdi.ExtTextOut(TargetHandle, contentLeft, y, 4u, ref lineRect, runText, Indexer.TextLength(runText), IntPtr.Zero);
                NativeGdi.ExtTextOut(TargetHandle, contentLeft + BoardRegion.Width, y, 4u, ref mirrorRect, runText, Indexer.TextLength(runText), IntPtr.Zero);
                y += CharSize.Height;
            }
            ClearItems(breaks);

            // A zero position and size mean no input box. Mode 3 puts it one row below the last
            // text line, with the same Scale * 5 side margins as the buttons. The coordinates are
            // cast to ushort.
            NativeGdi.UShortPair inputPos = new NativeGdi.UShortPair(0, 0);
            NativeGdi.NativeSize inputSize = new NativeGdi.NativeSize(0, 0);
            if (mode == (MainForm.ViewMode)3)
            {
                inputPos.Assign((ushort)(left + Scale * 5), (ushort)(y + CharSize.Height));
                inputSize.SetDimensions(CharSize.Width - Scale * 10, CharSize.Height);
            }

            // Aborted is set to true before the form runs. The method returns whatever Aborted
            // holds after the form closes and DoEvents has run, so with showForm false the box is
            // only drawn.
            Aborted = true;

            if (showForm)
            {
                // The Scale * 2 margin equals shadowOffset, so the frame takes in the shadow.
                int frameWidth = CharSize.Width + Scale * 2;
                int frameHeight = height + Scale * 2;
                MainForm form = new MainForm(false, mode, (string)caption, ref inputPos, ref inputSize, ref normalDcs, ref pressedDcs);
                try
                {
                    form.statusText = (string)text;
                    if (mode == (MainForm.ViewMode)3)
                        form.inputBox.Text = (string)inputValue;
                    form.viewBounds = new NativeMethods.BoundsRect(viewLeft, viewTop, viewRight, viewBottom);
                    form.selectionBounds = new NativeMethods.BoundsRect(selLeft, selTop, selRight, selBottom);
                    // StateKind is Dialog only while ShowView runs. It goes back to Ready before
                    // CloseView.
                    StateKind = Indexer.Kind.Dialog;
                    // With sourceOffset set to BoardRegion.Width, the frame is copied from the
                    // scratch copy next to the board. The following blit then copies the top
                    // PaddingSize.Height strip of TargetHandle to the window.
                    CopyPopupFrame(WindowHandle, left, top, frameWidth, frameHeight, BoardRegion.Width, 5, true, true);
                    Canvas.DrawBitmap(WindowHandle, 0, 0, BoardRegion.Width, PaddingSize.Height, TargetHandle, 0, 0, SourceCopy);
                    ShowView(form);
                    StateKind = Indexer.Kind.Ready;
                    CloseView(form);
                }
                finally
                {
                    // The finally block makes sure the form is disposed even when showing it
                    // throws.
                    if (form != null)
                        form.Dispose();
                }
                // Repaints once the form is gone, so the window no longer shows the pop-up.
                Redraw(true);
            }

            // pressedDcs is only set in mode 4. Each slot's DC goes to FreeHandleTriple together
            // with the original bitmap handle saved from SelectObject.
            if (pressedDcs != null)
            {
                for (int slot = 0; slot < normalDcs.Length; slot++)
                {
                    FreeHandleTriple(ref normalDcs[slot], ref normalBitmaps[slot], ref ScratchHandle);
                    FreeHandleTriple(ref pressedDcs[slot], ref pressedBitmaps[slot], ref ScratchHandle);
                }
            }

            // Lets queued messages, such as those raised by Redraw, run before the result is read.
            Application.DoEvents();
            return Aborted;
        }

        /// <summary>
        /// The skinned pop-up with no input and no extra buttons, shown over a copy of the board.
        /// </summary>
        private static bool ayr(object text, object caption, MainForm.ViewMode mode, bool showForm = true, bool copyBackground = true)
        {
            // With no buttons, mode 4 makes ShowPopup return false straight away.
            string[] buttons = null;
            return ShowPopup(text, caption, mode, showForm, copyBackground, null, ref buttons);
        }

        // The frame of the pop-up is copied to the window from the composed copy beside the board.
        private static void CopyPopupFrame(IntPtr window, int left, int top, int width, int height, int sourceOffset, int steps, bool shadow, bool wait)
        {
            // width and height already include the shadow margin. The source is shifted right by
            // sourceOffset, so the pixels come from the scratch copy.
            Canvas.DrawBitmap(window, left, top, width, height, TargetHandle, left + sourceOffset, top, NativeGdi.RasterOp.SrcCopy);
        }

        /// <summary>
        /// Processes any window messages already queued and does nothing else.
        /// </summary>
        private static void cht()
        {
            Application.DoEvents();
        }

        /// <summary>
        /// A null argument throws NullReferenceException.
        /// </summary>
        private static void cle(IDisposable item)
        {
            item.Dispose();
        }
    }
}
