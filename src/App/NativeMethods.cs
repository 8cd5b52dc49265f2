/*
 * Gathers Windows CE platform calls from coredll and aygshell with small managed wrappers for
 * window messages, launching a program through the shell, reading native strings and reading
 * registry integers. Posting and sending both go through InvokeWindowMessage into PostSendMessage,
 * which skips zero handles, builds a Message and hands it to MessageWindow. ExecuteShell fills a
 * ShellExecInfo and passes it by reference to the private ShellExecuteEx import. The static
 * constructor sets the shared static fields before any static member is used.
 */
namespace App {
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Win32;
    using Microsoft.WindowsCE.Forms;

    internal partial class NativeMethods
    {
        // Fields
        public static IntPtr InvalidHandle;
        public static int PlatformFlag;
        public static int FallbackFlag;

        // Methods
        public NativeMethods()
        {
            RegisterInstance(this);
        }

        /// <summary>
        /// Runs once, before the first access to any static member, so InvalidHandle already holds
        /// -1 when callers compare against it.
        /// </summary>
        static NativeMethods()
        {
            // Minus one is the usual Win32 invalid-handle value, and it differs from IntPtr.Zero,
            // which PostSendMessage and GetWindowTitle treat as no window.
            InvalidHandle = new IntPtr(-1);
            PlatformFlag = 2;
            FallbackFlag = 5;
        }

        internal static void RegisterInstance(NativeMethods instance)
        {
        }

        internal static int ToInt32(object value)
        {
            // Convert.ToInt32 throws on values it cannot convert or that overflow Int32, and
            // ReadRegistryInt catches those exceptions.
            return Convert.ToInt32(value);
        }

        internal static void InvokeWindowMessage(IntPtr hWnd, int msg, int wParam, int lParam, bool post)
        {
            PostSendMessage(hWnd, msg, wParam, lParam, post);
        }

        internal static bool HandlesEqual(IntPtr first, IntPtr second)
        {
            return first == second;
        }

        internal static Message CreateMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            return Message.Create(hWnd, msg, wParam, lParam);
        }

        internal static object PtrToUnicodeString(IntPtr ptr)
        {
            return Marshal.PtrToStringUni(ptr);
        }

        internal static object ReplaceText(object text, object oldValue, object newValue)
        {
            // Throws InvalidCastException if any argument is not a string, and Replace itself
            // rejects a null or empty oldValue.
            return ((string)text).Replace((string)oldValue, (string)newValue);
        }

        internal static object PtrToBstrString(IntPtr ptr)
        {
            return Marshal.PtrToStringBSTR(ptr);
        }

        internal static void FreeBstr(IntPtr ptr)
        {
            Marshal.FreeBSTR(ptr);
        }

        internal static object ReadRegistryValue(object keyName, object valueName, object defaultValue)
        {
            // Registry.GetValue returns null when the key does not exist and defaultValue when
            // only the value is missing, and it throws if keyName does not begin with a valid root
            // key name.
            return Registry.GetValue((string)keyName, (string)valueName, defaultValue);
        }

        internal static int GetStructSize(object structure)
        {
            // Marshal.SizeOf on the boxed struct gives its unmanaged layout size, which
            // ShellExecuteEx expects in the Size field.
            return Marshal.SizeOf(structure);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ExecuteShell(object path, object args, ShowCommand show)
        {
            ShellExecInfo info = new ShellExecInfo();
            // The size depends only on the layout and not on field contents, so it can be taken
            // before the strings are filled in; the call fails if Size is wrong.
            info.Size = GetStructSize(info);
            info.Mask = 0x400;
            info.Verb = Strings.StringTable.GetString(0);
            info.File = (string)path;
            info.Parameters = (string)args;
            // Hwnd, Directory and the other fields not set here keep their zero or null defaults.
            info.Show = (int)show;
            // Returns false when the launch fails; no exception is raised for that case.
            return ShellExecuteEx(ref info);
        }

        public static void PostMessageToWindow(IntPtr hWnd, int msg, int wParam, int lParam)
        {
            InvokeWindowMessage(hWnd, msg, wParam, lParam, true);
        }

        public static void SendMessageToWindow(IntPtr hWnd, int msg, int wParam, int lParam)
        {
            InvokeWindowMessage(hWnd, msg, wParam, lParam, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PostSendMessage(IntPtr hWnd, int msg, int wParam, int lParam, bool post)
        {
            // A zero handle returns silently, and no message is built or delivered.
            if (HandlesEqual(hWnd, IntPtr.Zero))
            {
                return;
            }
            // The int arguments are widened to IntPtr, so an lParam of -1 becomes new IntPtr(-1).
            Message message = CreateMessage(hWnd, msg, new IntPtr(wParam), new IntPtr(lParam));
            if (post)
            {
                // A posted message is queued and the call returns at once; SendMessage below waits
                // until the target window has processed it.
                MessageWindow.PostMessage(ref message);
            }
            else
            {
                MessageWindow.SendMessage(ref message);
            }
        }

        public static string GetWindowTitle(IntPtr ptr)
        {
            if (HandlesEqual(ptr, IntPtr.Zero))
            {
                // Gives an empty string rather than null for a zero pointer, so callers can use
                // the result without a null check.
                return "";
            }
            // Reads a null-terminated UTF-16 string at ptr, then replaces every occurrence of
            // string-table entry 12 with entry 18.
            return (string)ReplaceText(PtrToUnicodeString(ptr), Strings.StringTable.GetString(12), Strings.StringTable.GetString(18));
        }

        public static string ReadAndFreeBstr(IntPtr ptr)
        {
            string text = (string)PtrToBstrString(ptr);
            // The BSTR is freed as soon as it is copied, so the caller gives up ownership of ptr
            // and must not use it again. If reading it throws, the free is skipped.
            FreeBstr(ptr);
            return text;
        }

        public static int ReadRegistryInt(object subkey, object value)
        {
            int result;
            try
            {
                // A missing key gives null and returns 0. The outer catch covers registry errors
                // such as a bad key name, and the inner one covers conversion failures, so 0 also
                // stands for unreadable data. For example, a stored string of "12" gives 12, while
                // "abc" throws FormatException and gives 0.
                object data = ReadRegistryValue(subkey, value, null);
                if (data == null)
                {
                    return 0;
                }
                try
                {
                    result = ToInt32(data);
                }
                catch
                {
                    result = 0;
                }
            }
            catch
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Integer division truncates, and any positive remainder adds one. For n=7 and d=2, 7/2=3
        /// and 7%2=1, so the result is 4; n=6 gives 3 exactly. A d of 0 throws
        /// DivideByZeroException.
        /// </summary>
        public static int CeilingDivide(int n, int d)
        {
            int result = n / d;
            if (n % d > 0)
            {
                result++;
            }
            return result;
        }

        [DllImport("coredll.dll", EntryPoint="GetProcessHeap")]
        public static extern IntPtr GetProcessHeap();
        [DllImport("coredll.dll", EntryPoint="HeapFree")]
        public static extern bool HeapFree(IntPtr hHeap, int dwFlags, IntPtr lpMem);
        [DllImport("coredll.dll", EntryPoint="LocalFree")]
        public static extern IntPtr LocalFree(IntPtr hMem);
        /// <summary>
        /// The three overloads differ only in the extra argument: a NotifyRecord, a
        /// NotifyNamedRecord or a raw pointer. The handle returned through lphHlist is released
        /// with RegistryCloseNotification.
        /// </summary>
        [DllImport("aygshell.dll", EntryPoint="RegistryNotifyWindow")]
        public static extern int RegistryNotifyWindow(uint hKey, [MarshalAs(UnmanagedType.LPTStr)] string pszSubKey, [MarshalAs(UnmanagedType.LPTStr)] string szValueName, IntPtr hWnd, uint iMsg, uint dwFlags, ref NotifyRecord rn, ref IntPtr lphHlist);
        [DllImport("aygshell.dll", EntryPoint="RegistryNotifyWindow")]
        public static extern int RegistryNotifyWindow(uint hKey, [MarshalAs(UnmanagedType.LPTStr)] string pszSubKey, [MarshalAs(UnmanagedType.LPTStr)] string szValueName, IntPtr hWnd, uint iMsg, uint dwFlags, ref NotifyNamedRecord rns, ref IntPtr lphHlist);
        [DllImport("aygshell.dll", EntryPoint="RegistryNotifyWindow")]
        public static extern int RegistryNotifyWindow(uint hKey, [MarshalAs(UnmanagedType.LPTStr)] string pszSubKey, [MarshalAs(UnmanagedType.LPTStr)] string szValueName, IntPtr hWnd, uint iMsg, uint dwFlags, IntPtr pExtra, ref IntPtr lphHlist);
        [DllImport("aygshell.dll", EntryPoint="RegistryCloseNotification")]
        public static extern int RegistryCloseNotification(IntPtr hHlist);
        [DllImport("coredll.dll", EntryPoint="SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr ptr);
        [DllImport("coredll.dll", EntryPoint="GetForegroundWindow")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("coredll.dll", EntryPoint="ShowWindow")]
        public static extern bool ShowWindow(IntPtr hWnd, NativeMethods.ShowCommand nCmdShow);
        [DllImport("coredll.dll", EntryPoint="FindWindow")]
        public static extern IntPtr FindWindow(string winClass, string winText);
        [DllImport("coredll.dll", EntryPoint="DestroyWindow")]
        public static extern int DestroyWindow(IntPtr hWnd);
        [DllImport("coredll.dll", EntryPoint="GetWindow")]
        public static extern IntPtr GetWindow(IntPtr hWnd, int uCmd);
        [DllImport("coredll.dll", EntryPoint="SetParent")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("coredll.dll", EntryPoint="GetWindowText")]
        public static extern int GetWindowText(IntPtr hwnd, StringBuilder lpString, int nMaxCount);
        /// <summary>
        /// Private so that callers go through ExecuteShell, which sets Size before the call.
        /// CharSet.Auto marshals strings as Unicode on Windows CE.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint="ShellExecuteEx", CharSet=CharSet.Auto)]
        private static extern bool ShellExecuteEx(ref NativeMethods.ShellExecInfo lpExecInfo);

        // Nested Types
        public enum ShowCommand
        {
            /// <summary>
            /// The value is passed unchanged as nCmdShow to ShowWindow and as ShellExecInfo.Show; 1
            /// and 6 are the Win32 normal and minimize show commands.
            /// </summary>
            Normal = 1,
            Minimize = 6,
        }

        public struct Margins
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            /// <summary>
            /// Sets all four sides to one value, so new Margins(4) gives a uniform inset of 4.
            /// </summary>
            public Margins(int value)
            {
                Left = value;
                Top = value;
                Right = value;
                Bottom = value;
            }
        }

        public struct BoundsRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public BoundsRect(int value)
            {
                Left = value;
                Top = value;
                Right = value;
                Bottom = value;
            }

            /// <summary>
            /// Copies field by field; plain assignment of the struct would give the same result.
            /// </summary>
            public BoundsRect(NativeMethods.BoundsRect other)
            {
                Left = other.Left;
                Top = other.Top;
                Right = other.Right;
                Bottom = other.Bottom;
            }

            public BoundsRect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }

            /// <summary>
            /// Changes the struct in place, so calling it on a copy, such as a value read from a
            /// property, leaves the original unchanged.
            /// </summary>
            public void SetBounds(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }

        /// <summary>
        /// Fields are marshalled in declaration order and must match the native SHELLEXECUTEINFO
        /// layout; reordering or removing a field shifts every later offset and breaks the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        private struct ShellExecInfo
        {
            public int Size;
            public uint Mask;
            public IntPtr Hwnd;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string Verb;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string File;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string Parameters;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string Directory;
            public int Show;
            public IntPtr InstApp;
            public IntPtr IdList;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string ClassName;
            public IntPtr ClassKey;
            public uint HotKey;
            public IntPtr Icon;
            public IntPtr Process;
        }

        public struct HandleSet
        {
            public uint Flags;
            public IntPtr Handle;
            public uint Options;
            public IntPtr Owner;
            public uint Cookie;
        }

        /// <summary>
        /// Passed by reference to RegistryNotifyWindow, so the order and width of its fields must
        /// stay as declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        public struct NotifyRecord
        {
            public int Id;
            public uint Flags;
            public uint Mask;
        }

        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        public struct NotifyNamedRecord
        {
            public int Id;
            public uint Flags;
            /// <summary>
            /// Marshalled as a pointer to a native string that lives only for the duration of the
            /// call.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string Name;
        }
    }
}
