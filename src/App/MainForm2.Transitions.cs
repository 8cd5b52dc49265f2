/*
 * Drives the main window's page transitions. A timer calls HandleTransition, which runs
 * RefreshLayout once per tick while the current kind lies between SlideUp and OpenViewer. Each
 * tick moves either a scroll position or the current kind's entry in Indexer.Tops by lineCount,
 * clamped so it lands exactly on its bound. Only the tick that reaches the bound finishes the
 * transition: it takes QueuedKind, reloads Document when that kind is Viewer, clears the busy flag
 * and switches kind. SelectKind starts a transition by queueing the target and setting SlideUp,
 * and SetKind keeps the outgoing kind in LastKind.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace App
{
    internal partial class MainForm2 : Form
    {
        #region Methods

        /// <summary>
        /// Holding SyncRoot makes the focus check, the day relabelling and the view rebuild one
        /// step. The locator is stopped while the window has no focus. The view is rebuilt and
        /// redrawn only when resume is true, IsLoading is set and the page is Loading or Viewer;
        /// otherwise the method returns after the day check.
        /// </summary>
        public void RunLifecycle(bool resume)
        {
            lock (SyncRoot)
            {
                bool active = !IsPaused();
                SetActive(BlockLocator, active, false);
                // Back in the window on another day, the Today and Yesterday headers are labelled
                // again.
                if (active && Indexer.IsNewDay(Indexer.CurrentDate(), LabelDay))
                {
                    // LabelDay is the date that the next IsNewDay check compares against.
                    LabelDay = Indexer.CurrentDate();
                    BlockLocator.RefreshRecent(true, false);
                }
                if (IsLoading == false)
                {
                    return;
                }
                if (resume == false)
                {
                    return;
                }
                Indexer.Kind kind = CurrentKind();
                if (kind == Indexer.Kind.Loading || kind == Indexer.Kind.Viewer)
                {
                    UpdateView();
                    Redraw(true);
                }
            }
        }

        private static void ApplyMode(Indexer.Kind kind)
        {
            // The kind is queued and a SlideUp transition begins, rather than the page switching
            // at once.
            ApplyModeAndRefresh(kind, true);
        }

        private static void ApplyModeAndRefresh(Indexer.Kind kind, bool select)
        {
            if (select == true)
            {
                SelectKind(kind, true);
            }
            Redraw(true);
            // After Redraw, this makes the control paint now instead of waiting for the next paint
            // message.
            UpdateWindow(WindowHandle);
        }

        /// <summary>
        /// Steps the current kind's top by up to lineCount per call, like the Backdrop case in
        /// RefreshLayout, against a bound of the viewport top plus the backdrop height. Once the
        /// top is no longer below that bound, it ends the transition and takes the kind to show
        /// from QueuedKind.
        /// </summary>
        private void ProcessRequest(Indexer.Kind kind, ViewMode mode, bool activate)
        {
            int top = GetTop(GetContent());
            int bottom = GetViewportTop() + BackdropSize.Height;
            int step = lineCount;
            // Clamps the last step: with top 280, bottom 300 and lineCount 40, step becomes 20
            // before it is negated.
            if (top + step > bottom)
            {
                step = bottom - top;
            }
            step *= -1;
            MoveContent(step);
            Redraw(false);
            if (GetTop(GetContent()) < bottom)
            {
                return;
            }

            // Here busy is cleared before the queued kind is read, and the document reloads only
            // when that kind is Viewer.
            Document.SetBusy(false);
            kind = NextKind(Indexer.Kind.Queued);
            if (kind == Indexer.Kind.Viewer)
            {
                Document.Reload();
            }
            // OpenDetail passes activate as true and StartLoading as false, so row 0 is selected
            // only when a Detail landing follows OpenDetail.
            if (kind == Indexer.Kind.Detail && activate == true)
            {
                ActivateFirstItem();
            }
            UpdateView();
            SetKind(kind);
            StartSyncThread(false);
        }

        /// <summary>
        /// Advances the running transition by one timer tick. Settled kinds only redraw. Slide
        /// cases move ScrollPosition toward ScrollBound, and list and backdrop cases move the
        /// current kind's entry in Indexer.Tops. Each case returns early until its bound is hit
        /// exactly, which the clamp lets happen on the final tick.
        /// </summary>
        private void RefreshLayout()
        {
            int position;
            int limit;
            int delta;
            int top;
            int extent;
            int step;
            Indexer.Kind next;

            // BlockLocator is stopped before the kind is inspected, so every tick starts from a
            // cleared locator state.
            BlockLocator.ApplyRatio(0);
            Indexer.Kind kind = CurrentKind();
            switch (kind)
            {
                case Indexer.Kind.Home:
                case Indexer.Kind.Expanded:
                case Indexer.Kind.Reset:
                case Indexer.Kind.Detail:
                case Indexer.Kind.Loading:
                case Indexer.Kind.Viewer:
                    // Settled kinds need no movement; the sync thread and deferred updates restart
                    // only when the locator ratio reads 0.
                    Redraw(false);
                    if (BlockLocator.Ratio == 0f)
                    {
                        StartSyncThread(false);
                        ResumeUpdates();
                    }
                    return;

                // With BoardRegion.Height 300 and lineCount 40, position goes 0, -40 … -280. The
                // clamp then turns the next -40 into -20, so it lands on -300 and the finish below
                // runs.
                case Indexer.Kind.SlideUp:
                case Indexer.Kind.SlideUpAlt:
                    position = ScrollPosition();
                    limit = ScrollBound(0);
                    delta = -1 * lineCount;
                    if (position + delta < limit)
                    {
                        delta = limit - position;
                    }
                    ScrollBy(delta);
                    Redraw(false);
                    // The comparison is exact, which is why the clamp matters: a step past the
                    // bound would never equal it and the transition would keep running.
                    if (ScrollPosition() != limit)
                    {
                        return;
                    }
                    // The queued kind is read and the document reloaded before busy is cleared, so
                    // the reload happens while still marked busy.
                    next = NextKind(Indexer.Kind.Queued);
                    if (next == Indexer.Kind.Viewer)
                    {
                        Document.Reload();
                    }
                    Document.SetBusy(false);
                    StopSession();
                    SetKind(next);
                    return;

                // Steps the same way as SlideUp. On arrival it also resets the Reset slot's
                // scroll, passes -1 to SelectEntry and rebuilds the header before switching kind.
                case Indexer.Kind.CloseUp:
                case Indexer.Kind.CloseUpAlt:
                    position = ScrollPosition();
                    limit = ScrollBound(0);
                    delta = -1 * lineCount;
                    if (position + delta < limit)
                    {
                        delta = limit - position;
                    }
                    ScrollBy(delta);
                    Redraw(false);
                    if (ScrollPosition() != limit)
                    {
                        return;
                    }
                    Indexer.ResetScroll(Indexer.Kind.Reset);
                    ClearSelection();
                    next = NextKind(Indexer.Kind.Queued);
                    if (next == Indexer.Kind.Viewer)
                    {
                        Document.Reload();
                    }
                    Document.SetBusy(false);
                    StopSession();
                    UpdateView();
                    SetKind(next);
                    ResumeUpdates();
                    return;

                // Scrolls toward 0, the bound given by ScrollBound(1). From -300 with lineCount
                // 40, it reaches -20 and the clamp turns the last step into +20.
                case Indexer.Kind.SlideDown:
                    position = ScrollPosition();
                    limit = ScrollBound(1);
                    delta = lineCount;
                    if (position + delta > limit)
                    {
                        delta = limit - position;
                    }
                    ScrollBy(delta);
                    Redraw(false);
                    if (ScrollPosition() != limit)
                    {
                        return;
                    }
                    // Setting Home just before the queued kind leaves Home in LastKind, so
                    // PreviousKind reports Home after this transition rather than SlideDown.
                    SetKind(Indexer.Kind.Home);
                    next = NextKind(Indexer.Kind.Queued);
                    if (next == Indexer.Kind.Viewer)
                    {
                        Document.Reload();
                    }
                    Document.SetBusy(false);
                    StopSession();
                    UpdateView();
                    SetKind(next);
                    return;

                case Indexer.Kind.Expand:
                    position = ScrollPosition();
                    limit = ScrollBound(1);
                    delta = lineCount;
                    if (position + delta > limit)
                    {
                        delta = limit - position;
                    }
                    ScrollBy(delta);
                    Redraw(false);
                    if (ScrollPosition() != limit)
                    {
                        return;
                    }
                    // Expanded is set just before the queued kind, so LastKind ends as Expanded.
                    StartSyncThread(false);
                    SetKind(Indexer.Kind.Expanded);
                    next = NextKind(Indexer.Kind.Queued);
                    if (next == Indexer.Kind.Viewer)
                    {
                        Document.Reload();
                    }
                    Document.SetBusy(false);
                    SetKind(next);
                    return;

                case Indexer.Kind.Static:
                    Redraw(false);
                    return;

                // Each list's extent is row height times its item count, e.g. 20-pixel rows and 15
                // items give 300. Any kind not matched by the earlier tests falls to GammaItems,
                // which in this case can only be GammaList.
                case Indexer.Kind.AlphaList:
                case Indexer.Kind.BetaList:
                case Indexer.Kind.GammaList:
                case Indexer.Kind.ColumnList:
                    top = GetTop(GetContent());
                    if (kind == Indexer.Kind.AlphaList)
                    {
                        extent = ItemSize.Height * Indexer.AlphaItems.Count;
                    }
                    else if (kind == Indexer.Kind.BetaList)
                    {
                        extent = ItemSize.Height * Indexer.BetaItems.Count;
                    }
                    else if (kind == Indexer.Kind.ColumnList)
                    {
                        extent = ItemSize.Height * Indexer.Columns.Count;
                    }
                    else
                    {
                        extent = ItemSize.Height * Indexer.GammaItems.Count;
                    }
                    step = lineCount;
                    if (top + step > extent)
                    {
                        step = extent - top;
                    }
                    step *= -1;
                    MoveContent(step);
                    Redraw(false);
                    if (GetTop(GetContent()) < extent)
                    {
                        return;
                    }
                    // On arrival this case clears busy and starts sync, but leaves the current
                    // kind unchanged, unlike the slide and Backdrop cases.
                    if (NextKind(Indexer.Kind.Queued) == Indexer.Kind.Viewer)
                    {
                        Document.Reload();
                    }
                    Document.SetBusy(false);
                    StartSyncThread(false);
                    return;

                // The bound is the current kind's viewport top plus BackdropSize.Height, e.g. 40 +
                // 260 = 300.
                case Indexer.Kind.Backdrop:
                    top = GetTop(GetContent());
                    extent = GetViewportTop() + BackdropSize.Height;
                    step = lineCount;
                    if (top + step > extent)
                    {
                        step = extent - top;
                    }
                    step *= -1;
                    MoveContent(step);
                    Redraw(false);
                    if (GetTop(GetContent()) < extent)
                    {
                        return;
                    }
                    next = NextKind(Indexer.Kind.Queued);
                    if (next == Indexer.Kind.Viewer)
                    {
                        Document.Reload();
                    }
                    Document.SetBusy(false);
                    StartSyncThread(false);
                    UpdateView();
                    SetKind(next);
                    return;

                // OpenDetail and StartLoading share ProcessRequest's backdrop-style stepping, and
                // both land on whatever kind is queued.
                case Indexer.Kind.OpenDetail:
                    ProcessRequest(Indexer.Kind.Detail, ViewMode.Detail, true);
                    return;

                case Indexer.Kind.StartLoading:
                    ProcessRequest(ResolveKind(Indexer.Kind.Loading), ViewMode.Compact, false);
                    return;

                case Indexer.Kind.OpenViewer:
                    position = ScrollPosition();
                    limit = ScrollBound(1);
                    delta = lineCount;
                    if (position + delta > limit)
                    {
                        delta = limit - position;
                    }
                    ScrollBy(delta);
                    Redraw(false);
                    if (ScrollPosition() != limit)
                    {
                        return;
                    }
                    // Recording Viewer as the outgoing kind leaves LastKind as Viewer after this
                    // transition.
                    SetKind(Indexer.Kind.Viewer);
                    next = NextKind(Indexer.Kind.Queued);
                    if (next == Indexer.Kind.Viewer)
                    {
                        Document.Reload();
                    }
                    Document.SetBusy(false);
                    StopSession();
                    UpdateView();
                    SetKind(next);
                    return;

                // A tick in a kind without a case leaves all transition state unchanged.
                default:
                    return;
            }
        }

        /// <summary>
        /// Maps the file name of source, without directory or extension, to one of six embedded
        /// images whose resource names match it, and returns a GDI bitmap handle for it. It returns
        /// IntPtr.Zero with width and height left at 0 when the name is null or matches none of
        /// them.
        /// </summary>
        private static IntPtr LoadBitmapHandle(object source, out int width, out int height)
        {
            width = 0;
            height = 0;
            Bitmap bitmap = null;
            IntPtr handle = IntPtr.Zero;

            // The name is compared with the same resource strings that the GetImage methods use as
            // manifest names, so a match and its image share one key.
            string name = GetImageKey(source) as string;
            if (name == null)
            {
                return IntPtr.Zero;
            }

            if (name == AppStrings.Resources2.GetString(21002))
            {
                bitmap = GetImage1();
            }
            else if (name == AppStrings.Resources2.GetString(21030))
            {
                bitmap = GetImage2();
            }
            else if (name == AppStrings.Resources2.GetString(21058))
            {
                bitmap = GetImage3();
            }
            else if (name == AppStrings.Resources2.GetString(21092))
            {
                bitmap = GetImage4();
            }
            else if (name == AppStrings.Resources2.GetString(21130))
            {
                bitmap = GetImage5();
            }
            else if (name == AppStrings.Resources2.GetString(21168))
            {
                bitmap = GetImage6();
            }
            else
            {
                return IntPtr.Zero;
            }

            if (bitmap == null)
            {
                return handle;
            }
            // GetHbitmap creates a separate GDI bitmap, so the managed Bitmap can be disposed
            // right away. The caller owns the returned handle and frees it with DeleteObject.
            handle = bitmap.GetHbitmap();
            width = bitmap.Width;
            height = bitmap.Height;
            bitmap.Dispose();
            return handle;
        }

        public void ShowErrorMessage(string message, bool close)
        {
            if (message != null)
            {
                MessageBox.Show(message, SettingsLoader.Caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
            // The worker thread is aborted and dropped whether or not a message was shown or the
            // window closes.
            if (workerThread != null)
            {
                workerThread.Abort();
                workerThread = null;
            }
            // While the constructor loads the skin (IsStarting), it closes the window itself once the
            // window is shown: closed here, the window would be gone before Application.Run.
            if (close == true && !IsStarting)
            {
                Close();
            }
        }

        /// <summary>
        /// Looks for fileName first under the skins directory joined with a resource string, then
        /// directly under the data directory. It returns IntPtr.Zero if neither path exists or the
        /// image fails to load. The image is stretched to size.Width by its own height: a 64×64
        /// file with size.Width 32 gives a 32×64 copy, and size.Height is set to 64 for the caller.
        /// </summary>
        private static IntPtr LoadButtonImage(ref IntPtr bitmap, ref NativeGdi.NativeSize size, IntPtr deviceContext, ref string fileName)
        {
            string path = string.Concat(ContactSettings.SkinsDirectory.ToString(), AppStrings.Resources2.GetString(21212), fileName);
            if (File.Exists(path) == false)
            {
                path = string.Concat(ContactSettings.DataDirectory, fileName);
                if (File.Exists(path) == false)
                {
                    return IntPtr.Zero;
                }
            }

            IntPtr image = NativeGdi.SHLoadImageFile(path);
            if (image == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            NativeGdi.BitmapInfo info;
            // 24 is the byte count of the buffer that GetObject fills into info; only Width and
            // Height are read from it.
            NativeGdi.GetObject(image, 24, out info);
            size.Height = info.Height;

            IntPtr sourceDc = NativeGdi.CreateCompatibleDC(deviceContext);
            // SelectObject returns the object it replaces, so image now holds the DC's previous
            // object, and that is what FreeHandleTriple receives along with sourceDc.
            image = NativeGdi.SelectObject(sourceDc, image);
            IntPtr targetDc = NativeGdi.CreateCompatibleDC(deviceContext);
            bitmap = NativeGdi.CreateCompatibleBitmap(deviceContext, size.Width, size.Height);
            // In the same way, bitmap ends up holding the object targetDc had selected before,
            // while the new compatible bitmap stays selected in the returned DC.
            bitmap = NativeGdi.SelectObject(targetDc, bitmap);
            Canvas.StretchBlt(targetDc, 0, 0, size.Width, size.Height, sourceDc, 0, 0, info.Width, info.Height, NativeGdi.RasterOp.SourceCopy);
            FreeHandleTriple(ref sourceDc, ref image, ref ScratchHandle);
            // The caller receives targetDc with the stretched image selected, and needs the
            // displaced object in bitmap to select it back before freeing the DC.
            return targetDc;
        }

        #endregion

        private static Indexer.Kind CurrentKind()
        {
            return Indexer.CurrentSlot;
        }

        private static Indexer.Kind PreviousKind()
        {
            return LastKind;
        }

        private static void SetKind(Indexer.Kind kind)
        {
            // The outgoing kind is saved first so PreviousKind can report it. Two calls in a row
            // leave the middle kind in LastKind.
            LastKind = Indexer.CurrentSlot;
            Indexer.CurrentSlot = kind;
        }

        /// <summary>
        /// The kind is queued for the end of a slide, or shown at once without one.
        /// </summary>
        private static void SelectKind(Indexer.Kind kind, bool slide)
        {
            QueuedKind = kind;
            Indexer.ResetScroll(Indexer.Kind.SlideUp);
            SetKind(slide ? Indexer.Kind.SlideUp : kind);
        }

        private static Indexer.Kind NextKind(Indexer.Kind slot)
        {
            // Returns the target that SelectKind stored.
            return QueuedKind;
        }

        // The timer steps a page transition while one runs.
        private void HandleTransition(object sender, EventArgs e)
        {
            // The check depends on the declaration order of Indexer.Kind: kinds from SlideUp to
            // OpenViewer count as in transition, and the tick does nothing for any other kind.
            if (CurrentKind() >= Indexer.Kind.SlideUp && CurrentKind() <= Indexer.Kind.OpenViewer)
            {
                RefreshLayout();
            }
        }

        // A slide up ends with the page above the board, a slide down back at 0.
        private static int ScrollBound(int end)
        {
            // With BoardRegion.Height 300, ScrollBound(0) is -300 and any other argument gives 0.
            return end == 0 ? -BoardRegion.Height : 0;
        }

        private static object GetContent()
        {
            // The kind itself serves as the content key. GetTop casts it back to Indexer.Kind, so
            // only a boxed kind may be passed there.
            return CurrentKind();
        }

        private static int GetTop(object content)
        {
            return Indexer.Tops[Indexer.ReadKind((Indexer.Kind)content)];
        }

        private static void MoveContent(int step)
        {
            // Adds step to the same Tops entry that GetTop reads, so a negative step lowers the
            // value GetTop returns next.
            Indexer.Tops[Indexer.ReadKind(CurrentKind())] += step;
        }

        private static int GetViewportTop()
        {
            return KindTop(CurrentKind());
        }

        private bool IsPaused()
        {
            // RunLifecycle uses this to stop the locator while the window lacks focus.
            return !IsFocused;
        }

        // A paused locator stops moving.
        private static void SetActive(Indexer locator, bool active, bool reset)
        {
            // Only a false value acts, by setting the ratio to 0; activating does nothing here.
            if (!active)
            {
                locator.ApplyRatio(0);
            }
        }

        private static void StopSession()
        {
            BlockLocator.ApplyRatio(0);
        }

        // Contact changes queued during the transition are handled now.
        private void ResumeUpdates()
        {
            ResetTimer(false);
        }

        private static void ClearSelection()
        {
            SelectEntry(-1);
        }

        private void ActivateFirstItem()
        {
            SelectRow(0);
        }

        private void UpdateView()
        {
            BuildHeaderRow();
        }

        private static void UpdateWindow(IntPtr window)
        {
            // A handle that no control owns gives null and is skipped. Update paints any
            // invalidated areas at once.
            Control control = Control.FromHandle(window);
            if (control != null)
            {
                control.Update();
            }
        }

        private static object GetImageKey(object source)
        {
            // A non-string source throws InvalidCastException on the cast.
            return Path.GetFileNameWithoutExtension((string)source);
        }

        private static Bitmap GetImage1()
        {
            // Each GetImage method decodes a fresh Bitmap from the embedded stream named by its
            // resource string, and the caller disposes it, as LoadBitmapHandle does.
            return new Bitmap(typeof(MainForm2).Assembly.GetManifestResourceStream(AppStrings.Resources2.GetString(21002)));
        }

        private static Bitmap GetImage2()
        {
            return new Bitmap(typeof(MainForm2).Assembly.GetManifestResourceStream(AppStrings.Resources2.GetString(21030)));
        }

        private static Bitmap GetImage3()
        {
            return new Bitmap(typeof(MainForm2).Assembly.GetManifestResourceStream(AppStrings.Resources2.GetString(21058)));
        }

        private static Bitmap GetImage4()
        {
            return new Bitmap(typeof(MainForm2).Assembly.GetManifestResourceStream(AppStrings.Resources2.GetString(21092)));
        }

        private static Bitmap GetImage5()
        {
            return new Bitmap(typeof(MainForm2).Assembly.GetManifestResourceStream(AppStrings.Resources2.GetString(21130)));
        }

        private static Bitmap GetImage6()
        {
            return new Bitmap(typeof(MainForm2).Assembly.GetManifestResourceStream(AppStrings.Resources2.GetString(21168)));
        }
    }
}
