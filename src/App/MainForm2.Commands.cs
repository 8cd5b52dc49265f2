/*
 * Launches programs, calls, messages and picture conversions for the main form, and records what
 * was launched. StartAndWatchProcess is the common launch path: it checks the target, raises
 * thread priority while the process starts, reports failures through ayr, nudges some launched
 * windows with synthetic input, and then files most launch kinds in RecentEntry and saves them.
 * PlaceCall, SendMessage and WriteStartupEntry build targets and arguments from ContactSettings
 * toggles and feed them into that path, and CheckPrerequisites starts its program through axt.
 * ApplyDialPlan rewrites numbers with the prefix entry that PickRow stores in DialPlanIndex, and
 * RunMenuCommand routes menu taps to these commands by row position. DrawScaledImage copies or
 * rescales an image file to fit ScreenSize using GDI device contexts.
 */
namespace App
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Microsoft.WindowsMobile.Forms;

    partial class MainForm2 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns false when a launch fails, or when a backslash path is missing, after showing a
        /// warning through ayr. Otherwise it returns true, including when target is handed to
        /// WriteStartupEntry, whose own result is not checked. waitForExit chooses between
        /// Process.Start with a blocking wait and ExecuteShell, which returns at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool StartAndWatchProcess(RecentEntry.EntryKind kind, int x, int y, string title, string number, string text, string subject, string target, string arguments, bool waitForExit)
        {
            // A target equal to this table text is not run as a program but becomes a startup
            // entry; the kind still decides at the end whether the launch is recorded.
            if (string.Equals(target, Strings.StringTable.byz(22724)))
            {
                WriteStartupEntry(x, y, title, number, subject, arguments);
            }
            else
            {
                string className = Strings.StringTable.byz(22748);
                string windowName = Strings.StringTable.byz(22808);
                string caption = Strings.StringTable.byz(22836);
                IntPtr window = IntPtr.Zero;
                bool windowMissing = false;
                string launchArguments = arguments;
                // For messages with flag 4 On and flag 8 Off, the window is looked up first. If it
                // does not exist yet, the program is started without arguments, and the real
                // arguments are passed in a second start further down.
                if (kind == RecentEntry.EntryKind.Message && ContactSettings.GetPrimaryFlag4() == ContactSettings.Toggle.On && ContactSettings.GetPrimaryFlag8() == ContactSettings.Toggle.Off)
                {
                    window = NativeMethods.FindWindow(className, windowName);
                    if (NativeMethods.HandlesEqual(window, IntPtr.Zero))
                    {
                        windowMissing = true;
                        launchArguments = "";
                    }
                }
                // Only targets that begin with a backslash are checked on disk; other targets go
                // straight to the launcher, whose failure is reported below.
                if (Indexer.TextLength(target) > 0 && target[0] == '\\' && !System.IO.File.Exists(target))
                {
                    ayr(string.Concat(target, SettingsLoader.StartFailedSuffix), SettingsLoader.we, MainForm.ViewMode.Warning);
                    return false;
                }
                // SetThreadPriority returns the previous priority, which is restored before each
                // failure warning below and after a successful start.
                ThreadPriority priority = SetThreadPriority(ThreadPriority.Normal);
                if (waitForExit)
                {
                    // With waitForExit the calling thread blocks here until the started program
                    // ends. A null process, which Process.Start gives when no new process was
                    // started, counts as a failure.
                    Process process = Process.Start(target, launchArguments);
                    try
                    {
                        if (process == null)
                        {
                            SetThreadPriority(priority);
                            ayr(string.Concat(target, SettingsLoader.StartFailedSuffix), SettingsLoader.we, MainForm.ViewMode.Warning);
                            return false;
                        }
                        process.WaitForExit();
                        process.Close();
                    }
                    finally
                    {
                        if (process != null)
                        {
                            process.Dispose();
                        }
                    }
                }
                else if (!NativeMethods.ExecuteShell(target, launchArguments, NativeMethods.ShowCommand.Normal))
                {
                    // ExecuteShell failed. Email, browser and picture launches show one shared
                    // failure text, while other kinds show the target followed by the failure
                    // suffix.
                    SetThreadPriority(priority);
                    switch (kind)
                    {
                        case RecentEntry.EntryKind.Email:
                        case RecentEntry.EntryKind.Browser:
                        case RecentEntry.EntryKind.Picture:
                            ayr(SettingsLoader.StartFailedText, SettingsLoader.we, MainForm.ViewMode.Warning);
                            break;
                        default:
                            ayr(string.Concat(target, SettingsLoader.StartFailedSuffix), SettingsLoader.we, MainForm.ViewMode.Warning);
                            break;
                    }
                    return false;
                }
                SetThreadPriority(priority);
                if (kind == RecentEntry.EntryKind.Message)
                {
                    // This is the second stage of the no-window message launch. The window must
                    // appear within 2000 ms, that is after fewer than 10 waits of 100 ms, before
                    // two key events are sent and the caption window is looked up. If that window
                    // is found, the program is started again after 3 s with the original
                    // arguments, and the second process is only closed, never waited on.
                    if (windowMissing && ContactSettings.GetPrimaryFlag4() != ContactSettings.Toggle.Off && ContactSettings.GetPrimaryFlag8() != ContactSettings.Toggle.On && WaitForWindow(ref window, className, windowName, 2000, true, false) < 10)
                    {
                        Thread.Sleep(500);
                        // The same key code is sent twice, first with flag 0 and then with flag 2.
                        NativeGdi.keybd_event(112, 0, 0, 0);
                        NativeGdi.keybd_event(112, 0, 2, 0);
                        string reference = null;
                        if (FindCaptionWindow(ref window, ref reference, ref caption, 100, ref className, ref windowName))
                        {
                            Thread.Sleep(3000);
                            Process second = Process.Start(target, arguments);
                            try
                            {
                                if (second != null)
                                {
                                    second.Close();
                                }
                            }
                            finally
                            {
                                if (second != null)
                                {
                                    second.Dispose();
                                }
                            }
                        }
                    }
                }
                else if (kind == RecentEntry.EntryKind.Call && ContactSettings.DisplayModeSetting == ContactSettings.DisplayMode.Extended
                    && string.Compare(target, 0, Strings.StringTable.byz(22880), 0, Indexer.TextLength(Strings.StringTable.byz(22892))) == 0
                    && WaitForWindow(ref window, Strings.StringTable.byz(22904), Strings.StringTable.byz(22920), 1000, false, false) < 5)
                {
                    // This is reached for extended-display calls whose target starts with the
                    // table text, compared over the length of a second table text, once the named
                    // window shows within 400 ms (fewer than 5 waits). Two messages with parameter
                    // 13 are posted to it, the first with 256 and the second with 257.
                    NativeMethods.PostMessageToWindow(window, 256, 13, 0);
                    NativeMethods.PostMessageToWindow(window, 257, 13, 0);
                }
            }
            // These kinds are not recorded after launch. Every other kind is added with AddAppEntry
            // and then SaveApps runs.
            switch (kind)
            {
                case RecentEntry.EntryKind.Call:
                case RecentEntry.EntryKind.Program:
                case RecentEntry.EntryKind.Folder:
                case RecentEntry.EntryKind.Document:
                case RecentEntry.EntryKind.Setting:
                    return true;
            }
            // Kinds such as Message, Sms, Email, Browser and Picture are filed here with their
            // coordinates and texts, and the list is saved at once.
            RecentEntry.AddAppEntry(kind, x, y, title, number, text, subject, target, arguments);
            RecentEntry.SaveApps();
            return true;
        }
        /// <summary>
        /// Turns value into a startup entry. If the named window is not found, the program at the
        /// table path is launched with value appended to an argument text; if it is found, value is
        /// written to the registry and message 5122 is posted to the window. Returns false unless
        /// display mode is Extended or StateSetting is 0, and also when the program file is missing
        /// or fails to start.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteStartupEntry(int x, int y, string title, string number, string subject, string value)
        {
            if (ContactSettings.DisplayModeSetting != ContactSettings.DisplayMode.Extended && ContactSettings.StateSetting != 0)
            {
                return false;
            }
            string path = Strings.StringTable.byz(22938);
            if (!System.IO.File.Exists(path))
            {
                return false;
            }
            string windowName = Strings.StringTable.byz(22986);
            IntPtr window = NativeMethods.FindWindow(null, windowName);
            if (NativeMethods.HandlesEqual(window, IntPtr.Zero))
            {
                // This launches as a Setting, which StartAndWatchProcess does not file, so the
                // Startup entry below is the only record of it.
                if (!StartAndWatchProcess(RecentEntry.EntryKind.Setting, x, y, DefaultText, number, DefaultText, subject, path, string.Concat(Strings.StringTable.byz(23004), value), false))
                {
                    return false;
                }
            }
            else
            {
                string keyName = Strings.StringTable.byz(23014);
                string valueName = Strings.StringTable.byz(23100);
                Registry.SetValue(keyName, valueName, value, RegistryValueKind.String);
                NativeMethods.PostMessageToWindow(window, 5122, 5122, 0);
            }
            // Both routes file the entry with a fixed table target and value as its arguments.
            RecentEntry.AddAppEntry(RecentEntry.EntryKind.Startup, x, y, title, number, DefaultText, subject, Strings.StringTable.byz(23122), value);
            RecentEntry.SaveApps();
            return true;
        }
        /// <summary>
        /// When value, once trimmed, starts with '+', one character is removed from the untrimmed
        /// value at the first position of a table text. The trimmed copy is only used for that
        /// test, so surrounding spaces stay in the result. value must be a string, since it is cast
        /// back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string NormalizeValue(object value)
        {
            string trimmed = (string)Indexer.TrimText(value);
            if (Indexer.TextLength(trimmed) > 0 && trimmed[0] == '+')
            {
                int index = Indexer.FindText(value, Strings.StringTable.byz(23146));
                value = ((string)value).Remove(index, 1);
            }
            return (string)value;
        }
        /// <summary>
        /// Adds the picked dial-prefix entry to a number. With no entry picked (DialPlanIndex 0) it
        /// returns primary, or fallback when primary is null; with one picked, a non-empty fallback
        /// wins over primary. The entry comes from SkinEntries through the Ranges row that PickRow
        /// stored in DialPlanIndex.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ApplyDialPlan(object primary, object fallback)
        {
            string text;
            if (primary != null)
            {
                text = (string)primary;
            }
            else
            {
                text = (string)fallback;
            }
            if (DialPlanIndex <= 0)
            {
                return text;
            }
            if (Indexer.TextLength(fallback) > 0)
            {
                text = (string)fallback;
            }
            // A number that already contains this table text is returned as it is, so no prefix or
            // suffix is added to it again.
            int index = Indexer.FindText(text, Strings.StringTable.byz(23152));
            if (index >= 0)
            {
                return text;
            }
            string trimmed = (string)Indexer.TrimText(text);
            // A blank number is returned unchanged; this also keeps the trimmed[0] checks below in
            // range.
            if (Indexer.TextLength(trimmed) <= 0)
            {
                return text;
            }
            ContactSettings.SkinEntry entry = ContactSettings.SkinEntries[Indexer.Ranges[DialPlanIndex].Index];
            // The prefix and suffix are the entry's Path and Description with a table text
            // stripped out, and an empty result skips that part.
            string prefix = (string)NativeMethods.ReplaceText(entry.Path, Strings.StringTable.byz(23158), "");
            // If the number starts with 0, one table text is removed when the entry's IsHidden is
            // On; if it starts with '+', one is removed when there is a prefix. The test uses the
            // trimmed text, but the removal acts on text itself.
            if (trimmed[0] == '0')
            {
                if (entry.IsHidden == ContactSettings.Toggle.On)
                {
                    index = Indexer.FindText(text, Strings.StringTable.byz(23164));
                    text = text.Remove(index, 1);
                }
            }
            else if (trimmed[0] == '+')
            {
                if (Indexer.TextLength(prefix) > 0)
                {
                    index = Indexer.FindText(text, Strings.StringTable.byz(23170));
                    text = text.Remove(index, 1);
                }
            }
            if (Indexer.TextLength(prefix) > 0)
            {
                // With prefix P, separator S and number N, the result is P, S and N joined with
                // nothing between them; a non-empty suffix then adds a second separator and the
                // suffix at the end.
                text = string.Concat(prefix, Strings.StringTable.byz(23176), text);
            }
            string suffix = (string)NativeMethods.ReplaceText(entry.Description, Strings.StringTable.byz(23182), "");
            if (Indexer.TextLength(suffix) > 0)
            {
                text = string.Concat(text, Strings.StringTable.byz(23188), suffix);
            }
            return text;
        }
        /// <summary>
        /// string.Compare is case-sensitive and culture-aware, so texts that differ only in case
        /// are not equal; two nulls compare as equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsSameText(string first, string second)
        {
            if (string.Compare(first, second) == 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Carries out the configured close action and returns whether one was taken. Close closes
        /// the form, while Minimize first clears BlockLocator's ratio and then minimises the window
        /// at DeviceHandle. With closing false, or any other SortOrder, nothing happens and the
        /// method returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CloseOrMinimize(bool closing)
        {
            if (!closing)
            {
                return false;
            }
            ContactSettings.SortOrder order = ContactSettings.SortOrderSetting;
            switch (order)
            {
                case ContactSettings.SortOrder.Close:
                    Close();
                    return true;
                case ContactSettings.SortOrder.Minimize:
                    BlockLocator.ApplyRatio(0);
                    BlockLocator.ResetRatio();
                    NativeMethods.ShowWindow(DeviceHandle, NativeMethods.ShowCommand.Minimize);
                    return true;
                default:
                    return false;
            }
        }
        // With Minimize chosen, closing the window minimises it instead.
        private void HandleClosing(object sender, FormClosingEventArgs e)
        {
            // This runs only for a user close under the Minimize setting. CloseOrMinimize then
            // returns true, which sets Cancel, so the form stays open but minimised.
            if (e.CloseReason == CloseReason.UserClosing && ContactSettings.SortOrderSetting == ContactSettings.SortOrder.Minimize)
            {
                e.Cancel = CloseOrMinimize(true);
            }
        }
        /// <summary>
        /// Dials prefix followed by number and files the call in the cache list under category.
        /// Returns false without dialling when the confirmation prompt is declined, CheckActivation
        /// fails or flag 2 is Off. Otherwise it returns true whether or not the launch succeeded,
        /// since the result of StartAndWatchProcess is not checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PlaceCall(string prefix, string number, string title, int x, int y, RecentEntry.Category category)
        {
            string fullNumber = string.Concat(prefix, number);
            // The prompt is item 9 of the loaded texts with a placeholder replaced by the full
            // number. It serves both as the question shown and as the title passed to the launch.
            string prompt = (string)NativeMethods.ReplaceText(SettingsLoader.ItemValues[9], Strings.StringTable.byz(23194), fullNumber);
            if (ContactSettings.GetPrimaryFlag1() == ContactSettings.Toggle.On && !ayr(prompt, SettingsLoader.ItemNames[9], MainForm.ViewMode.Question))
            {
                return false;
            }
            if (!CheckActivation(true))
            {
                return false;
            }
            if (ContactSettings.GetPrimaryFlag2() == ContactSettings.Toggle.Off)
            {
                return false;
            }
            // The dial string is built from the prefixed number. The route is chosen by the
            // GetPrimaryFlag16 toggle, then by display mode.
            string dialString = (string)NativeMethods.ReplaceText(fullNumber, Strings.StringTable.byz(23202), "");
            if (ContactSettings.GetPrimaryFlag16() == ContactSettings.Toggle.On)
            {
                // With flag 16 On, the dial string is put into the AddressBookPath template and
                // passed as arguments to the program at PrimaryNumber. Normal display dials
                // directly; other modes prepend a table text and launch the result as the target
                // with no arguments.
                dialString = (string)NativeMethods.ReplaceText(ContactSettings.AddressBookPath, Strings.StringTable.byz(23208), dialString);
                StartAndWatchProcess(RecentEntry.EntryKind.Call, x, y, prompt, DefaultText, title, fullNumber, ContactSettings.PrimaryNumber, dialString, false);
            }
            else if (ContactSettings.DisplayModeSetting == ContactSettings.DisplayMode.Normal)
            {
                DialNumber(fullNumber);
            }
            else
            {
                dialString = string.Concat(Strings.StringTable.byz(23216), dialString);
                StartAndWatchProcess(RecentEntry.EntryKind.Call, x, y, prompt, DefaultText, title, fullNumber, dialString, DefaultText, false);
            }
            // The call is recorded here because StartAndWatchProcess skips the Call kind; the bare
            // number is kept next to the prefixed one.
            RecentEntry.AddCacheEntry(x, y, DefaultText, DefaultText, title, fullNumber, DefaultText, number, category);
            return true;
        }
        /// <summary>
        /// Returns false only when no file exists at path. A declined prompt, failed activation or
        /// flag 2 set to Off still return true but skip the launch. Otherwise, after a 1.5 s pause,
        /// a table program is started with path as its arguments and is not waited for.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckPrerequisites(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return false;
            }
            if (ContactSettings.GetPrimaryFlag1() == ContactSettings.Toggle.On && !ayr(SettingsLoader.yc, SettingsLoader.yb, MainForm.ViewMode.Question))
            {
                return true;
            }
            if (!CheckActivation(true))
            {
                return true;
            }
            if (ContactSettings.GetPrimaryFlag2() == ContactSettings.Toggle.Off)
            {
                return true;
            }
            Thread.Sleep(1500);
            axt(Strings.StringTable.byz(23228), path, false, true);
            return true;
        }
        /// <summary>
        /// Shows the picture picker with DRM content listed and returns the chosen file, or null
        /// when the dialog ends with anything but OK. The dialog is disposed on every path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string PickPictureFile()
        {
            string fileName;
            SelectPictureDialog dialog = new SelectPictureDialog();
            try
            {
                dialog.ShowDrmContent = true;
                dialog.Title = Strings.StringTable.byz(23272);
                if (DialogResult.OK == dialog.ShowDialog())
                {
                    fileName = dialog.FileName;
                }
                else
                {
                    fileName = null;
                }
            }
            finally
            {
                if (dialog != null)
                {
                    dialog.Dispose();
                }
            }
            return fileName;
        }
        /// <summary>
        /// Writes the image at sourcePath to targetPath sized for ScreenSize. Returns false when
        /// the source cannot be loaded or any step throws. A rescaled image is drawn into a new
        /// bitmap compatible with BackgroundBitmap and saved as JPEG whatever the extension of
        /// targetPath.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DrawScaledImage(SortKey key, string targetPath, string sourcePath)
        {
            IntPtr referenceDc = BackgroundBitmap;
            IntPtr imageHandle = NativeGdi.SHLoadImageFile(sourcePath);
            if (NativeMethods.HandlesEqual(imageHandle, IntPtr.Zero))
            {
                return false;
            }
            IntPtr sourceDc = IntPtr.Zero;
            IntPtr targetDc = IntPtr.Zero;
            IntPtr scaledHandle = IntPtr.Zero;
            IntPtr previousHandle = IntPtr.Zero;
            NativeGdi.BitmapInfo size;
            try
            {
                NativeGdi.GetObject(imageHandle, 24, out size);
                bool keepOriginal = false;
                // The original file is reused only when both paths have the same extension and
                // the image already fits the screen with at least one side exactly matching.
                // Otherwise it is rescaled.
                if (string.Equals(System.IO.Path.GetExtension(sourcePath), System.IO.Path.GetExtension(targetPath)))
                {
                    // Example with a 240×320 screen: a 240×200 image of the same type is copied
                    // because its width matches and its height fits, while a 200×300 image matches
                    // neither side and is rescaled.
                    if (size.Width == ScreenSize.Width && size.Height == ScreenSize.Height)
                    {
                        keepOriginal = true;
                    }
                    else if (size.Width == ScreenSize.Width && size.Height <= ScreenSize.Height || (size.Width <= ScreenSize.Width && size.Height == ScreenSize.Height))
                    {
                        keepOriginal = true;
                    }
                }
                if (keepOriginal)
                {
                    System.IO.File.Copy(sourcePath, targetPath, true);
                    // The copy route needs the loaded handle only to read the size, so it is
                    // deleted at once.
                    NativeGdi.DeleteObject(imageHandle);
                }
                else
                {
                    sourceDc = NativeGdi.CreateCompatibleDC(referenceDc);
                    // SelectObject returns the object sourceDc held before, and imageHandle now
                    // refers to that object. This lets the later FreeHandleTriple call put it back
                    // and free both.
                    imageHandle = NativeGdi.SelectObject(sourceDc, imageHandle);
                    // Example with a 240×320 screen: a 480×800 image gives min(0.5, 0.4) = 0.4 and
                    // is drawn at 192×320, and a 100×100 image gives min(2.4, 3.2) = 2.4 and is
                    // enlarged to 240×240.
                    double scale = FitScale(ScreenSize.Width, ScreenSize.Height, size.Width, size.Height);
                    int width = (int)Math.Round(size.Width * scale);
                    int height = (int)Math.Round(size.Height * scale);
                    targetDc = NativeGdi.CreateCompatibleDC(referenceDc);
                    scaledHandle = NativeGdi.CreateCompatibleBitmap(referenceDc, width, height);
                    previousHandle = NativeGdi.SelectObject(targetDc, scaledHandle);
                    // The handle is zeroed while the bitmap sits in targetDc, so the catch block
                    // does not delete a selected bitmap. It comes back from the SelectObject call
                    // that swaps previousHandle in again.
                    scaledHandle = IntPtr.Zero;
                    NativeMethods.BoundsRect bounds = new NativeMethods.BoundsRect(0, 0, width, height);
                    // RenderRegion paints the bounds first, and StretchBlt then covers the same
                    // area with the scaled source.
                    RenderRegion(targetDc, ref bounds);
                    Canvas.StretchBlt(targetDc, 0, 0, width, height, sourceDc, 0, 0, size.Width, size.Height, NativeGdi.RasterOp.SrcCopy);
                    scaledHandle = NativeGdi.SelectObject(targetDc, previousHandle);
                    previousHandle = IntPtr.Zero;
                    FreeHandleTriple(ref targetDc, ref ScratchHandle, ref ScratchHandle);
                    FreeHandleTriple(ref sourceDc, ref imageHandle, ref ScratchHandle);
                    Bitmap picture = Image.FromHbitmap(scaledHandle);
                    try
                    {
                        picture.Save(targetPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    finally
                    {
                        if (picture != null)
                        {
                            picture.Dispose();
                        }
                    }
                    // The GDI bitmap is deleted after the save, separately from disposing the
                    // managed Bitmap.
                    NativeGdi.DeleteObject(scaledHandle);
                    scaledHandle = IntPtr.Zero;
                }
                // Lets pending window messages run after the GDI work on this thread.
                Application.DoEvents();
            }
            catch
            {
                // On failure, each handle still held is released; handles already handed back were
                // set to zero, so they are not freed again.
                if (scaledHandle != IntPtr.Zero)
                {
                    NativeGdi.DeleteObject(scaledHandle);
                }
                FreeHandleTriple(ref targetDc, ref previousHandle, ref ScratchHandle);
                FreeHandleTriple(ref sourceDc, ref imageHandle, ref ScratchHandle);
                return false;
            }
            return true;
        }

        // A tapped menu row runs its command. The labels are hidden texts that read alike here, so a
        // row is known by its place in BuildHeaderRow's lists: the last is Back, or Menu while
        // contacts are marked, with Message above it; Call stands above those two.
        private void RunMenuCommand(int row)
        {
            // Rows are counted from the end of AlphaItems. Example with 5 items on the contact
            // page and nothing marked: row 4 is 0 from the end and closes or minimises, while row
            // 3 is 1 and calls, because Message needs marks or the recent page. On the recent page
            // with nothing marked, row 4 closes, row 3 sends a message and row 1 (3 from the end)
            // calls.
            int fromEnd = Indexer.ItemCount(Indexer.AlphaItems) - 1 - row;
            bool recent = CurrentKind() == Indexer.Kind.Recent;
            if (fromEnd == 0 && PendingCount <= 0)
                CloseOrMinimize(true);
            else if (fromEnd == 1 && (PendingCount > 0 || recent))
                SendMessage();
            else if (fromEnd == (recent ? 3 : PendingCount > 0 ? 2 : 1))
                CallSelected();
        }

        // Call, through the dial plan: on the call log the selected row's number, filed with the
        // contact it is linked to; otherwise the selected contact's first number, filed with its
        // row in the list.
        private void CallSelected()
        {
            if (CurrentKind() == Indexer.Kind.Recent)
            {
                // The recent selection indexes Slots, and the slot's Index points into Records. A
                // negative selection means no row, so nothing is dialled.
                int row = Indexer.Selections[Indexer.ReadKind(Indexer.Kind.Recent)];
                if (row < 0)
                    return;
                RecentEntry record = Indexer.Records[Indexer.Slots[row].Index];
                // Passing null as primary means the dial plan always works on the record's
                // Location.
                PlaceCall(DefaultText, ApplyDialPlan(null, record.Location), record.Label, record.UseCount, record.Position, record.Origin);
                return;
            }
            if (SelectedEntry() < 0)
                return;
            SortKey key = Indexer.Clauses[SelectedEntry()];
            // Only the first number is dialled, because the loop returns after it; its key becomes
            // the call's category. A contact with no numbers dials nothing.
            foreach (System.Collections.Generic.KeyValuePair<int, string> field in PhoneStatusWindow.Contacts[key.Priority].Numbers)
            {
                PlaceCall(DefaultText, ApplyDialPlan(null, field.Value), key.SecondaryKey, key.Revision, SelectedEntry(), (RecentEntry.Category)field.Key);
                return;
            }
        }

        // Message: on the recent page to the marked entries, otherwise a mail to the marked
        // contacts, named after their group when they are exactly its members.
        private void SendMessage()
        {
            int length = 0;
            // The recent page launches an Sms target joined from Slots and Records. Other pages
            // launch an Email target built by BuildReport, titled with LookupEntryName when it
            // gives a name. StartAndWatchProcess files both kinds after launch.
            if (CurrentKind() == Indexer.Kind.Recent)
                StartAndWatchProcess(RecentEntry.EntryKind.Sms, 0, 0, DefaultText, DefaultText, DefaultText, DefaultText, SmsScheme + JoinRecentEntries(Indexer.Slots, Indexer.Records), DefaultText, false);
            else
                StartAndWatchProcess(RecentEntry.EntryKind.Email, 0, 0, LookupEntryName() ?? DefaultText, DefaultText, DefaultText, DefaultText, MailtoScheme + BuildReport(ref length, true), DefaultText, false);
        }

        /// <summary>
        /// Flips the entry's mark and keeps PendingCount in step, adding 1 when marked and
        /// subtracting 1 when unmarked; RunMenuCommand reads it to choose between Back and Menu.
        /// </summary>
        private static void MarkEntry(SortKey key)
        {
            key.IsEnabled = !key.IsEnabled;
            PendingCount += key.IsEnabled ? 1 : -1;
        }

        // A tap on a row of the category, dial-prefix, call-log or recent list picks it: a
        // category becomes the contact list's filter, a prefix entry the dial plan of every call.
        // A tap on the row already picked marks or unmarks it, a category with its members.
        private static void PickRow(Indexer.Kind kind, int x, int y)
        {
            // The kind picks the list: Nodes for NodeList, Ranges for RangeView, Gaps for GapList,
            // and Slots for any other kind.
            System.Collections.Generic.List<TextItem> rows = kind == Indexer.Kind.NodeList ? Indexer.Nodes : kind == Indexer.Kind.RangeView ? Indexer.Ranges : kind == Indexer.Kind.GapList ? Indexer.Gaps : Indexer.Slots;
            // picked is read before the tap is applied, so a second tap on the same row can be
            // told apart from a new pick.
            int picked = Indexer.Selections[Indexer.ReadKind(kind)];
            rows.ForEach(item => item.IsActive = false);
            int row = BlockLocator.Locate(x, y);
            if (row < 0)
                return;
            // A RangeView tap only sets DialPlanIndex, even on the row already picked, so prefix
            // rows are never locked here.
            if (kind == Indexer.Kind.RangeView)
                DialPlanIndex = (ushort)row;
            else if (row != picked && kind == Indexer.Kind.NodeList)
                CategoryIndex = LayoutLookups((ushort)row);
            else if (row == picked)
            {
                // Example: category row 2 is already picked and is tapped again. IsLocked turns
                // true, and each contact whose ShortValues holds 2 and is not yet marked gets
                // marked, adding one to PendingCount per contact. The next such tap unlocks the
                // row and unmarks every member that is marked.
                rows[row].IsLocked = !rows[row].IsLocked;
                if (kind == Indexer.Kind.NodeList)
                    foreach (SortKey key in Indexer.Clauses)
                        if (key.ShortValues.Contains((ushort)row) && key.IsEnabled != rows[row].IsLocked)
                            MarkEntry(key);
            }
        }

        // Starts the program at path with the arguments, waiting for it when asked.
        private static void axt(string path, string arguments, bool wait, bool hidden)
        {
            // Returns as soon as the process starts, unless wait is set and Process.Start gave a
            // process.
            Process process = Process.Start(path, arguments);
            if (wait && process != null)
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Waits up to timeout milliseconds, in steps of 100, for the window to appear; returns the
        /// number of steps waited.
        /// </summary>
        private static int WaitForWindow(ref IntPtr window, string className, string windowName, int timeout, bool visible, bool foreground)
        {
            // The lookup runs before each sleep. Example with timeout 2000: a window that is
            // already present returns 0, and one never found returns 20 after about 2 s. Callers
            // tell success from timeout by comparing against a smaller bound, and window keeps the
            // last lookup result, which is zero on timeout.
            int steps = 0;
            while ((window = NativeMethods.FindWindow(className, windowName)) == IntPtr.Zero && steps * 100 < timeout)
            {
                Thread.Sleep(100);
                steps++;
            }
            return steps;
        }

        /// <summary>
        /// Looks the window up once by class name and caption, without waiting, stores the handle
        /// in window and returns whether one was found.
        /// </summary>
        private static bool FindCaptionWindow(ref IntPtr window, ref string reference, ref string caption, int timeout, ref string className, ref string windowName)
        {
            window = NativeMethods.FindWindow(className, caption);
            return window != IntPtr.Zero;
        }

        // The scale that fits width by height into the screen.
        private static double FitScale(int screenWidth, int screenHeight, int width, int height)
        {
            // Example: a 240×320 screen and a 480×480 image give min(0.5, 0.667) = 0.5, so the
            // side that overflows most decides and both sides fit.
            return Math.Min((double)screenWidth / width, (double)screenHeight / height);
        }
    }
}
