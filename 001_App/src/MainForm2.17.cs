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
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool StartAndWatchProcess(RecentEntry.EntryKind kind, int x, int y, string title, string number, string text, string subject, string target, string arguments, bool waitForExit)
        {
            if (cor(target, Strings.StringTable.byz(22724)))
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
                if (kind == RecentEntry.EntryKind.Message && cjn() == ContactSettings.Toggle.On && cjo() == ContactSettings.Toggle.Off)
                {
                    window = NativeMethods.FindWindow(className, windowName);
                    if (NativeMethods.HandlesEqual(window, IntPtr.Zero))
                    {
                        windowMissing = true;
                        // The messaging window is not open yet, so the first launch goes without
                        // arguments. The original arguments are passed later by a second launch
                        // once the window has appeared.
                        launchArguments = "";
                    }
                }
                // A target that starts with a backslash must exist. Otherwise a warning is shown
                // and nothing is started.
                if (TextLength(target) > 0 && cpw(target, 0) == '\\' && !cmv(target))
                {
                    ayr(ayr(target, SettingsLoader.wf), SettingsLoader.we, MainForm.ViewMode.Warning);
                    return false;
                }
                ThreadPriority priority = SetThreadPriority(ThreadPriority.Normal);
                if (waitForExit)
                {
                    Process process = (Process)cox(target, launchArguments);
                    try
                    {
                        if (process == null)
                        {
                            // Priority was raised before the launch and must be restored on every
                            // exit path, including this early failure return.
                            SetThreadPriority(priority);
                            ayr(ayr(target, SettingsLoader.wf), SettingsLoader.we, MainForm.ViewMode.Warning);
                            return false;
                        }
                        cnt(process);
                        cnu(process);
                    }
                    finally
                    {
                        if (process != null)
                        {
                            // The process object is always released, whether the wait finished or
                            // the launch returned null.
                            cle(process);
                        }
                    }
                }
                else if (!ayr(target, launchArguments, NativeMethods.DrawMode.Normal))
                {
                    // Priority is restored before any warning is shown. Email, browser and picture
                    // launches show one shared message. Other kinds name the target in their
                    // message.
                    SetThreadPriority(priority);
                    switch (kind)
                    {
                        case RecentEntry.EntryKind.Email:
                        case RecentEntry.EntryKind.Browser:
                        case RecentEntry.EntryKind.Picture:
                            ayr(SettingsLoader.wg, SettingsLoader.we, MainForm.ViewMode.Warning);
                            break;
                        default:
                            ayr(ayr(target, SettingsLoader.wf), SettingsLoader.we, MainForm.ViewMode.Warning);
                            break;
                    }
                    return false;
                }
                // On success, priority is restored before any follow-up work on the launched
                // window.
                SetThreadPriority(priority);
                if (kind == RecentEntry.EntryKind.Message)
                {
                    // This repeats the toggle test from the first check and runs only when the
                    // window was missing before launch. It waits up to 2000 for the window, and
                    // the result must be under 10 before the second launch is tried.
                    if (windowMissing && cjn() != ContactSettings.Toggle.Off && cjo() != ContactSettings.Toggle.On && aya(ref window, className, windowName, 2000, true, false) < 10)
                    {
                        cqa(500);
                        NativeGdi.keybd_event(112, 0, 0, 0);
                        NativeGdi.keybd_event(112, 0, 2, 0);
                        string reference = null;
                        if (ayb(ref window, ref reference, ref caption, 100, ref className, ref windowName))
                        {
                            // This pause comes before the second launch with the full arguments,
                            // so the newly found window has time to settle before it receives
                            // them.
                            cqa(3000);
                            Process second = (Process)cox(target, arguments);
                            try
                            {
                                if (second != null)
                                {
                                    cnu(second);
                                }
                            }
                            finally
                            {
                                if (second != null)
                                {
                                    cle(second);
                                }
                            }
                        }
                    }
                }
                else if (kind == RecentEntry.EntryKind.Call && ContactSettings.DisplayModeSetting == ContactSettings.DisplayMode.Extended
                    && ayr(target, 0, Strings.StringTable.byz(22880), 0, TextLength(Strings.StringTable.byz(22892))) == 0
                    && aya(ref window, Strings.StringTable.byz(22904), Strings.StringTable.byz(22920), 1000, false, false) < 5)
                {
                    // This runs only in extended display mode, when the target matches at offset 0
                    // and the window appears within 1000 with a result under 5. The two calls are
                    // a matched pair and must stay in this order.
                    ayr(window, 256, 13, 0);
                    ayr(window, 257, 13, 0);
                }
            }
            // These kinds are not recorded after launch. Every other kind is added through ayr and
            // then ciz runs.
            switch (kind)
            {
                case RecentEntry.EntryKind.Call:
                case RecentEntry.EntryKind.Program:
                case RecentEntry.EntryKind.Folder:
                case RecentEntry.EntryKind.Document:
                case RecentEntry.EntryKind.Setting:
                    return true;
            }
            ayr(kind, x, y, title, number, text, subject, target, arguments);
            ciz();
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WriteStartupEntry(int x, int y, string title, string number, string subject, string value)
        {
            // This runs only in extended display mode or when StateSetting is 0. Otherwise nothing
            // is written and false is returned.
            if (ContactSettings.DisplayModeSetting != ContactSettings.DisplayMode.Extended && ContactSettings.StateSetting != 0)
            {
                return false;
            }
            string path = Strings.StringTable.byz(22938);
            // The helper program path must exist, or the entry is not written.
            if (!cmv(path))
            {
                return false;
            }
            string windowName = Strings.StringTable.byz(22986);
            IntPtr window = NativeMethods.FindWindow(null, windowName);
            // With no running window, the helper is started with the value as its argument. With a
            // running window, the value goes to the registry first and the window is then
            // notified, so it reads the new value.
            if (NativeMethods.HandlesEqual(window, IntPtr.Zero))
            {
                if (!axt(RecentEntry.EntryKind.Setting, x, y, DefaultText, number, DefaultText, subject, path, (string)ayr(Strings.StringTable.byz(23004), value), false, false))
                {
                    return false;
                }
            }
            else
            {
                string keyName = Strings.StringTable.byz(23014);
                string valueName = Strings.StringTable.byz(23100);
                ayr(keyName, valueName, value, RegistryValueKind.String);
                ayr(window, 5122, 5122, 0);
            }
            // This is recorded whichever branch ran, unless starting the helper failed.
            ayr(RecentEntry.EntryKind.Startup, x, y, title, number, DefaultText, subject, Strings.StringTable.byz(23122), value);
            ciz();
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string NormalizeValue(object value)
        {
            string trimmed = (string)cnv(value);
            // The leading character is tested on the trimmed copy, but the removal is done on the
            // untrimmed value. Only one character is removed.
            if (TextLength(trimmed) > 0 && cpw(trimmed, 0) == '+')
            {
                int index = cov(value, Strings.StringTable.byz(23146));
                value = cqr(value, index, 1);
            }
            return (string)value;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ComposeDisplayText(object primary, object fallback)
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
            // With no active range, primary wins when it is non-null. Otherwise fallback is used
            // unchanged.
            if (ActiveIndex3 <= 0)
            {
                return text;
            }
            // With an active range, a non-empty fallback replaces primary.
            if (TextLength(fallback) > 0)
            {
                text = (string)fallback;
            }
            int index = cov(text, Strings.StringTable.byz(23152));
            // Text that already contains the marker is returned as is, so the prefix is never
            // added twice.
            if (index >= 0)
            {
                return text;
            }
            string trimmed = (string)cnv(text);
            if (TextLength(trimmed) <= 0)
            {
                return text;
            }
            ContactSettings.SkinEntry entry = ContactSettings.SkinEntries[Indexer.Ranges[ActiveIndex3].Index];
            string prefix = (string)cka(entry.Path, Strings.StringTable.byz(23158), "");
            // A leading '0' is stripped only when the entry's IsHidden is On. A leading '+' is
            // stripped only when a prefix will be added.
            if (cpw(trimmed, 0) == '0')
            {
                if (entry.IsHidden == ContactSettings.Toggle.On)
                {
                    index = cov(text, Strings.StringTable.byz(23164));
                    text = (string)cqr(text, index, 1);
                }
            }
            else if (cpw(trimmed, 0) == '+')
            {
                if (TextLength(prefix) > 0)
                {
                    index = cov(text, Strings.StringTable.byz(23170));
                    text = (string)cqr(text, index, 1);
                }
            }
            // The prefix goes in front and the suffix goes after. Both are skipped when empty.
            if (TextLength(prefix) > 0)
            {
                text = (string)ckc(prefix, Strings.StringTable.byz(23176), text);
            }
            string suffix = (string)cka(entry.Description, Strings.StringTable.byz(23182), "");
            if (TextLength(suffix) > 0)
            {
                text = (string)ckc(text, Strings.StringTable.byz(23188), suffix);
            }
            return text;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsSameText(string first, string second)
        {
            if (coy(first, second) == 0)
            {
                return true;
            }
            return false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReleaseResources(bool closing)
        {
            // Nothing is released unless the form is closing. Sort orders other than Close and
            // Minimize leave the form as it is.
            if (!closing)
            {
                return false;
            }
            ContactSettings.SortOrder order = ContactSettings.SortOrderSetting;
            switch (order)
            {
                case ContactSettings.SortOrder.Close:
                    ckh(this);
                    return true;
                case ContactSettings.SortOrder.Minimize:
                    cpr(BlockLocator, 0);
                    clw(BlockLocator);
                    NativeMethods.ShowWindow(DeviceHandle, NativeMethods.DrawMode.Minimize);
                    return true;
                default:
                    return false;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ShowStatusMessage(string prefix, string number, string title, int x, int y, RecentEntry.Category category)
        {
            string fullNumber = (string)coz(prefix, number);
            string prompt = (string)cka(SettingsLoader.ItemValues[9], Strings.StringTable.byz(23194), fullNumber);
            // Confirmation is asked only when that toggle is On. Declining returns false before
            // any dialing or recording.
            if (cjj() == ContactSettings.Toggle.On && !ayr(prompt, SettingsLoader.ItemNames[9], MainForm.ViewMode.Question))
            {
                return false;
            }
            if (!CheckActivation(true))
            {
                return false;
            }
            if (cjk() == ContactSettings.Toggle.Off)
            {
                return false;
            }
            // The dial string is built from the prefixed number. The route is chosen by the cjp
            // toggle, then by display mode.
            string dialString = (string)cka(fullNumber, Strings.StringTable.byz(23202), "");
            if (cjp() == ContactSettings.Toggle.On)
            {
                dialString = (string)cka(ContactSettings.AddressBookPath, Strings.StringTable.byz(23208), dialString);
                axt(RecentEntry.EntryKind.Call, x, y, prompt, DefaultText, title, fullNumber, ContactSettings.PrimaryNumber, dialString, false, false);
            }
            else if (ContactSettings.DisplayModeSetting == ContactSettings.DisplayMode.Normal)
            {
                DialNumber(fullNumber);
            }
            else
            {
                dialString = (string)ayr(Strings.StringTable.byz(23216), dialString);
                axt(RecentEntry.EntryKind.Call, x, y, prompt, DefaultText, title, fullNumber, dialString, DefaultText, false, false);
            }
            // The call is recorded with the prefixed number and the original number for every dial
            // route.
            ayr(x, y, DefaultText, DefaultText, title, fullNumber, DefaultText, number, category);
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckPrerequisites(string path)
        {
            // False means only that the path is missing. Declined confirmation or failed
            // activation still return true.
            if (!cmv(path))
            {
                return false;
            }
            if (cjj() == ContactSettings.Toggle.On && !ayr(SettingsLoader.yc, SettingsLoader.yb, MainForm.ViewMode.Question))
            {
                return true;
            }
            if (!CheckActivation(true))
            {
                return true;
            }
            if (cjk() == ContactSettings.Toggle.Off)
            {
                return true;
            }
            // This pause comes before the start.
            cqa(1500);
            axt(Strings.StringTable.byz(23228), path, false, true);
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string PickPictureFile()
        {
            string fileName;
            SelectPictureDialog dialog = new SelectPictureDialog();
            try
            {
                // The dialog is always released in finally, even when the user cancels, which
                // yields null.
                crm(dialog, true);
                cpa(dialog, Strings.StringTable.byz(23272));
                if (DialogResult.OK == cnw(dialog))
                {
                    fileName = (string)cnx(dialog);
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
                    cle(dialog);
                }
            }
            return fileName;
        }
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
                // The original file is reused only when cny gives equal results for both paths and
                // the image already fits the screen with at least one side exactly matching.
                // Otherwise it is rescaled.
                if (cor(cny(sourcePath), cny(targetPath)))
                {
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
                    csd(sourcePath, targetPath, true);
                    // After the copy, the loaded image handle is no longer needed and is freed
                    // here.
                    NativeGdi.DeleteObject(imageHandle);
                }
                else
                {
                    sourceDc = NativeGdi.CreateCompatibleDC(referenceDc);
                    // azm returns the object previously held by sourceDc, and imageHandle now
                    // refers to that object. This lets the later FreeHandleTriple call put it back
                    // and free both.
                    imageHandle = NativeGdi.SelectObject(sourceDc, imageHandle);
                    double scale = csb(ScreenSize.Width, ScreenSize.Height, size.Width, size.Height);
                    int width = (int)ayr(size.Width * scale);
                    int height = (int)ayr(size.Height * scale);
                    targetDc = NativeGdi.CreateCompatibleDC(referenceDc);
                    scaledHandle = NativeGdi.CreateCompatibleBitmap(referenceDc, width, height);
                    previousHandle = NativeGdi.SelectObject(targetDc, scaledHandle);
                    // Once selected into targetDc, the bitmap is owned through previousHandle
                    // until it is swapped back. Clearing the field here keeps the catch block from
                    // freeing a bitmap that is still selected.
                    scaledHandle = IntPtr.Zero;
                    NativeMethods.BoundsRect bounds = new NativeMethods.BoundsRect(0, 0, width, height);
                    RenderRegion(targetDc, ref bounds);
                    ayr(targetDc, 0, 0, width, height, sourceDc, 0, 0, size.Width, size.Height, referenceDc);
                    // Swapping the old object back returns the scaled bitmap, which must happen
                    // before the DCs are freed.
                    scaledHandle = NativeGdi.SelectObject(targetDc, previousHandle);
                    previousHandle = IntPtr.Zero;
                    FreeHandleTriple(ref targetDc, ref ScratchHandle, ref ScratchHandle);
                    FreeHandleTriple(ref sourceDc, ref imageHandle, ref ScratchHandle);
                    // A managed Bitmap is made from the handle and saved. The native handle is
                    // still freed separately afterwards.
                    Bitmap picture = (Bitmap)crv(scaledHandle);
                    try
                    {
                        cke(picture, targetPath, cjq());
                    }
                    finally
                    {
                        if (picture != null)
                        {
                            cle(picture);
                        }
                    }
                    NativeGdi.DeleteObject(scaledHandle);
                    scaledHandle = IntPtr.Zero;
                }
                cht();
            }
            catch
            {
                // Any failure frees whatever handles are still set and reports false. Fields
                // already cleared are skipped.
                if (coh(scaledHandle, IntPtr.Zero))
                {
                    NativeGdi.DeleteObject(scaledHandle);
                }
                FreeHandleTriple(ref targetDc, ref previousHandle, ref ScratchHandle);
                FreeHandleTriple(ref sourceDc, ref imageHandle, ref ScratchHandle);
                return false;
            }
            return true;
        }
    }
}
