/*
 * Builds a borderless window over the whole primary screen and the static state that the class's
 * other files share. It picks a drawing back end, either a DirectX session or a GDI fallback, and
 * sets up one of four startup modes. The constructor's order matters: PrepareStartup creates the
 * lock and the slot arrays, and InitializeView hooks input and painting. The drawing area and
 * VerticalOffset are then worked out from the screen, ApplyMode chooses the session and
 * AttachContext points it at its target. If UpdateLayout fails, the buffers are cleaned up and the
 * window closes as it loads. Otherwise ActiveMode decides whether a caption, the settings entries,
 * an import or the call records are set up. Most of the state is static, and painting takes
 * syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Dialogs
{
    internal partial class MainForm : Form
    {
        private const UInt32 ProcessFlags = 51u;
        private const UInt32 TimeoutMs = 30000u;
        private const string EmptyText = "";
        /// <summary>
        /// These are file-dialog filters in description|pattern form with a blank description: the
        /// first matches only a file named skins.txt, the second any .exe file.
        /// </summary>
        private const string SkinsFilter = " |skins.txt";
        private const string ExeFilter = " |*.exe";
        private static UInt32 skinVersion;
        public static Boolean IsRunning;
        /// <summary>
        /// PrepareStartup creates this lock. The Paint handler draws only while holding it, so it
        /// must exist before the first paint.
        /// </summary>
        private static Object syncRoot;
        public static IntPtr DeviceHandle;
        private static String CaptionText;
        private static Int32 maxLineLength;
        private static Int32 minFieldCount;
        private static Int32 maxColorChannel;
        private static Int32 MaxFontSize;

        /// <summary>
        /// There are four distinct values, and the later names are aliases. A switch can therefore
        /// carry only one name per value, and the constructor's switch uses the first four.
        /// </summary>
        public enum EditState
        {
            Caption = 0,
            Settings = 1,
            Import = 2,
            Records = 3,
            // Further names for the same modes: the settings editor, the entry list and
            // the call records.
            InputType = Caption,
            None = Caption,
            ConfigType = Settings,
            Current = Settings,
            Patterns = Settings,
            ParametersConfigType = Records,
        };

        /// <summary>
        /// The constructor's switch reads this to choose which mode to set up, and CompleteStartup
        /// reads it again afterwards.
        /// </summary>
        public static EditState ActiveMode;

        /// <summary>
        /// Values 0 to 4 are edge positions and 5 to 8 are the four screens. Aliases share a value,
        /// so a comparison against any alias of a screen matches that screen.
        /// </summary>
        public enum PanelState
        {
            Hidden = 0,
            Top = 1,
            Bottom = 2,
            Left = 3,
            Right = 4,
            // The four screens; the names after the first of each line are further names for it.
            Overview = 5, Options = Overview, ListEditor = Overview,
            Items = 6, Pattern = Items, ToggleEditor = Items,
            Plan = 7, PattenEditor = Plan,
            Entry = 8, Record = Entry, ConfigEditor = Entry, Linked = Entry,
        };

        // Zones 1 to 5 of the bottom bar, in the order HandleBottomBarTap handles them, then the
        // other looks of the bar.
        public enum ActionKind
        {
            None = 0, Save = 1, Back = 2, Reset = 3, Next = 4, Previous = 5, Commit, Refresh, Done,
        };

        // Zones of a choice row from left to right (ComputeZone), under ScrollRecord's names.
        public enum DragPhase
        {
            Before = 0, None = Before, Margin = 1, Backward = Margin, OnTile = 2, Tap = OnTile, After = 3, Forward = After,
        };

        // How ParseKeyValueLine writes a value. Text, None and Flag are the length-prefixed string.
        public enum ParseMode
        {
            Byte, Short, UShort, UInt, Text, Int16 = Short, UInt16 = UShort, UInt32 = UInt, None = Text, Flag = Text,
        };

        private static PanelState CurrentMode;
        /// <summary>
        /// This is the window's native handle. ApplyMode passes it to DirectXRenderer.Initialize,
        /// and the GDI paths take its device context.
        /// </summary>
        public static IntPtr ContextHandle;
        private static MapLoader Position;
        private static bool pendingRefresh;
        private static bool workerRunning;
        public static bool IsActive;
        private Boolean NeedsRedraw;
        /// <summary>
        /// This is the part of the screen's length not covered by ClientSize.Height. The
        /// constructor sets it and ApplyMode hands it to DirectXRenderer.Initialize.
        /// </summary>
        public static UInt16 VerticalOffset;
        /// <summary>
        /// Holds the current drawing session: a LocalSession on the DirectX path or a
        /// FallbackSession on GDI. ApplyMode replaces it and then sets its TargetHandle.
        /// </summary>
        public static RenderContext Canvas;
        /// <summary>
        /// Holds the target that AttachContext returned, which is either the DirectX back surface
        /// or the window's GDI device context.
        /// </summary>
        private static IntPtr ActiveHandle;
        private static IntPtr windowHandle;
        private static IntPtr[] ImageHandles;
        private static IntPtr FrameBitmap;
        private static IntPtr ShadowBitmap;
        private static IntPtr HighlightBitmap;
        private static IntPtr BackdropBitmap;
        private static IntPtr CursorHandle;
        private static IntPtr HighlightHandle;
        private static IntPtr BorderHandle;
        private static IntPtr ShadowHandle;
        private static IntPtr TopHandle;
        private static IntPtr BottomHandle;
        private static IntPtr LeftHandle;
        private static IntPtr RightHandle;
        private static IntPtr HeaderHandle;
        private static IntPtr FooterHandle;
        private static IntPtr GridHandle;
        private static IntPtr PaletteHandle;
        private static IntPtr TrailHandle;
        private static IntPtr BackHandle;
        private static IntPtr FrontHandle;
        private static IntPtr AccentBitmap;
        private static IntPtr MutedBitmap;
        private static IntPtr LabelBitmap;
        private static IntPtr TitleBitmap;
        private static IntPtr BorderBitmap;
        private static IntPtr HoverBitmap;
        private static IntPtr PressedBitmap;
        private static IntPtr DisabledBitmap;
        private static IntPtr DialogHandle;
        private static IntPtr SidebarHandle;
        private static IntPtr ScrollbarHandle;
        private static IntPtr TooltipHandle;
        private static IntPtr ThumbHandle;
        private static IntPtr SelectionHandle;
        private static IntPtr MarkerHandle;
        private static IntPtr PointerHandle;
        private static IntPtr PreviewHandle;
        private static IntPtr GuideHandle;
        private static IntPtr RulerHandle;
        private static IntPtr HatchHandle;
        private static IntPtr ClipHandle;
        private static IntPtr[] ClipOffsets;
        private static IntPtr StrideHandle;
        private static IntPtr WidthHandle;
        private static IntPtr HeightHandle;
        private static IntPtr DepthHandle;
        private static IntPtr AlphaHandle;
        private static IntPtr ShadeHandle;
        private static IntPtr TintHandle;
        private static IntPtr GlowHandle;
        private static IntPtr BlurHandle;
        private static IntPtr EdgeHandle;
        private static IntPtr NoiseHandle;
        private static IntPtr GrainHandle;
        private static IntPtr RippleHandle;
        private static IntPtr WaveHandle;
        private static IntPtr SpreadHandle;
        private static IntPtr ScaleHandle;
        private static IntPtr OffsetHandle;
        private static IntPtr SkewHandle;
        private static IntPtr FadeHandle;
        private static IntPtr TrimHandle;
        private static IntPtr PadHandle;
        private static IntPtr InsetHandle;
        private static IntPtr OutsetHandle;
        private static IntPtr FillHandle;
        private static IntPtr StrokeHandle;
        /// <summary>
        /// This field hides Form.ClientSize inside this class, so ClientSize here means the drawing
        /// area. In both of the constructor's cases its width is the screen's shorter side.
        /// </summary>
        private static NativeGdi.NativeSize ClientSize;
        /// <summary>
        /// This field hides Form.Bounds in this class and holds only the form's size, not its
        /// position.
        /// </summary>
        private static NativeGdi.NativeSize Bounds;
        private static NativeGdi.NativeSize screenSize;
        private static NativeGdi.NativeSize[] tileSizes;
        private static NativeGdi.NativeSize ClientSize2;
        private static NativeGdi.NativeSize ToolbarSize;
        private static NativeGdi.NativeSize FooterSize;
        private static NativeGdi.NativeSize BottomMargin;
        public static NativeGdi.NativeSize ActiveSurface;
        public static NativeGdi.NativeSize PrimarySize;
        public static NativeGdi.NativeSize SecondarySize;
        public static NativeGdi.NativeSize Clock;
        public static NativeGdi.NativeSize TertiarySize;
        public static NativeGdi.NativeSize QuaternarySize;
        private static NativeGdi.NativeSize previousPosition;
        private static NativeGdi.NativeSize currentPosition;
        private static NativeGdi.NativeSize startPosition;
        private static NativeGdi.NativeSize TileSize;
        private static NativeGdi.NativeSize marginBounds;
        private static NativeGdi.NativeSize borderBounds;
        private static IntPtr DefaultFont;
        private static IntPtr SecondaryHandle;
        private static IntPtr LargeFont;
        private static IntPtr QuaternaryHandle;
        public static IntPtr ValueFont;
        private static IntPtr GutterHandle;
        private static IntPtr MarginHandle;
        private static IntPtr CanvasHandle;
        private static IntPtr[] TileOffsets;
        private static NativeGdi.ColorRef activeStyle;
        private static bool IsPressed;
        private static bool HasError;
        private static Board CurrentSession;
        private static SettingsManager Config;
        /// <summary>
        /// Created only after ApplyMode and UpdateLayout in the constructor. WaitForReady reads it,
        /// so an ApplyMode call with waitForReady set has to come later than that.
        /// </summary>
        public static HighResolutionTimer Stopwatch;
        private static List<SlotAllocator> ItemList;
        private static Int32 selectedIndex;
        private static Int32 dragDelta;
        private static Int32 ScrollPosition;
        private static Int32 dragOrigin;
        private static Int32 ScrollStep;
        private static Int32 ItemCount;
        private static Int32 BaseOffset;
        /// <summary>
        /// This field hides Control.Padding inside this class, so Padding here means this Int32.
        /// </summary>
        private static Int32 Padding;
        private static Int32 ItemIndex;
        private static UInt32 firstEntryRow;
        private static String savedDataFolder;
        private static Int32 mainScrollPosition;
        private static Int32[] scrollPositions;
        public static EntryStore CurrentPattern;
        private static List<CallRecord> Columns;
        private SettingsManager.ItemState activeFilter;
        private static Record currentRecord;
        private static Record anchorCell;
        private static Int32 entryRecordNumber;
        private static Int32 planRecordNumber;
        private static PlanStore configuration;
        private static Int32 CurrentEntryIndex;
        public static Int64 elapsedTicks;
        private static Boolean resumeWorker;
        private static UInt16 FrameCounter;
        private Byte byteField;
        private UInt16 ushortField;
        private Int16 shortField;
        private UInt32 uintField;
        private System.ComponentModel.IContainer components;

        public MainForm()
        {
            // This has to run first, because the Paint handler hooked next locks syncRoot, which
            // PrepareStartup creates.
            PrepareStartup();
            this.NeedsRedraw = true;
            InitializeView(this);
            LoadResources();
            // Reading Handle creates the native window if it does not exist yet. ApplyMode needs
            // that handle for DirectXRenderer.Initialize.
            ContextHandle = GetWindowHandle(this);
            Config = new SettingsManager(Resources2.StringTable.Text2(23930), false);
            activeFilter = SettingsManager.ItemStates[21];

            Size formSize = GetFormSize(this);
            // This is the form's size after InitializeView set it to the whole screen.
            Bounds = new NativeGdi.NativeSize(formSize.Width, GetFormSize(this).Height);
            ClientSize = new NativeGdi.NativeSize(0, 0);

            Rectangle screen = GetScreenBounds(GetPrimaryScreen());
            // On a screen wider than tall, or square, the axes are swapped. ClientSize takes the
            // screen height as its width, and as its height the screen width less whatever height
            // the form lacks. An 800x480 screen with a 480-high form gives 480x800 and
            // VerticalOffset 0. With a 450-high form it gives 480x770 and an offset of 30.
            if (screen.Height <= GetScreenBounds(GetPrimaryScreen()).Width)
            {
                ClientSize.Width = GetScreenBounds(GetPrimaryScreen()).Height;
                int screenWidth = GetScreenBounds(GetPrimaryScreen()).Width;
                ClientSize.Height = screenWidth - (GetScreenBounds(GetPrimaryScreen()).Height - Bounds.Height);
                Rectangle area = GetScreenBounds(GetPrimaryScreen());
                VerticalOffset = (UInt16)(area.Width - ClientSize.Height);
            }
            else
            {
                // On a screen taller than wide, the width is used as it is and the height comes
                // from the form. The offset is what the form is short of the screen: a 480x800
                // screen with a 760-high form gives 480x760 and VerticalOffset 40.
                ClientSize.Width = GetScreenBounds(GetPrimaryScreen()).Width;
                ClientSize.Height = Bounds.Height;
                Rectangle area = GetScreenBounds(GetPrimaryScreen());
                VerticalOffset = (UInt16)(area.Height - ClientSize.Height);
            }

            // This creates the DirectX device when the setting allows it but skips the flip-timing
            // test in WaitForReady, because Stopwatch does not exist yet.
            ApplyMode(true, false);
            ActiveHandle = AttachContext(Canvas, ContextHandle);
            // Getting DeviceHandle back from AttachContext counts as an error; UpdateLayout then
            // stops at its HasError check and the form closes.
            if (ActiveHandle == DeviceHandle)
            {
                HasError = true;
            }
            // These are sized from ClientSize, so they must come after it is worked out above.
            Position = new MapLoader(ClientSize.Width, ClientSize.Height);
            CurrentSession = new Board();

            // On failure the constructor returns before Stopwatch, the board mode or any mode's
            // setup exist, and the window closes when it loads.
            if (UpdateLayout() == false)
            {
                CleanupBuffers();
                CloseForm(this);
                return;
            }

            Stopwatch = new HighResolutionTimer();
            SetMode(CurrentSession, Board.BoardMode.Normal);
            savedDataFolder = SettingsManager.ItemValues[31];

            // Each mode sets up its own data. Import does its work here and asks for the window to
            // close, but the case does not return, so CompleteStartup still runs before the close
            // takes effect on Load.
            switch (ActiveMode)
            {
                case EditState.Caption:
                    CaptionText = Resources2.StringTable.Text2(23958);
                    break;
                case EditState.Settings:
                    Config.BuildEntries(true);
                    ShowSkinEntries();
                    // The entry store is loaded only after the settings entries have been built
                    // and shown.
                    CurrentPattern = EntryStore.LoadStore();
                    break;
                case EditState.Import:
                    RunImport();
                    CloseForm(this);
                    break;
                case EditState.Records:
                    CaptionText = SettingsLoader.OutputDirectory;
                    Columns = new List<CallRecord>();
                    // The entry store is loaded before the call records are read into Columns and
                    // the current entry is shown.
                    CurrentPattern = EntryStore.LoadStore();
                    CallRecord.LoadRecords(Columns);
                    ShowCurrentEntry();
                    break;
            }

            CompleteStartup();
        }

        /// <summary>
        /// Chooses the drawing session from SettingsManager.TransparencyLevel: Auto and Hardware
        /// take the DirectX path, and any other level gets a FallbackSession. Any exception on the
        /// DirectX path lands in the catch, including the ones thrown for a non-zero Initialize or
        /// a failed WaitForReady. The catch falls back to GDI and, for Auto, stores Software, so
        /// later calls go straight to the fallback.
        /// </summary>
        private void ApplyMode(bool createDevice, bool waitForReady)
        {
            try
            {
                SettingsManager.TransparencyLevel2 level = SettingsManager.TransparencyLevel;
                if (level == SettingsManager.TransparencyLevel2.Auto || level == SettingsManager.TransparencyLevel2.Hardware)
                {
                    // A new LocalSession is made only when there is no session or the current one
                    // is not attached; an attached session is kept.
                    if (Canvas == null || Canvas.State != RenderContext.ConnectionState.Attached)
                    {
                        ReleaseContext(Canvas);
                        Canvas = new LocalSession();
                    }

                    if (createDevice)
                    {
                        // Any attached device is shut down first, so Initialize does not run on
                        // top of a live device.
                        ReleaseContext(Canvas);
                        // Flags start at 256, and Hardware adds 128 to give 384, while Auto passes
                        // 256 alone.
                        int flags = 256;
                        if (SettingsManager.TransparencyLevel == SettingsManager.TransparencyLevel2.Hardware)
                        {
                            flags |= 128;
                        }
                        int result = DirectXRenderer.Initialize(ContextHandle, ClientSize.Width, ClientSize.Height, VerticalOffset, DirectXRenderer.DisplayMode.Default, flags);
                        // A non-zero result from Initialize is turned into an exception so the
                        // catch below handles the fallback.
                        if (result != 0)
                        {
                            throw new ApplicationException();
                        }
                    }

                    // Only Auto with waitForReady runs the timing test. Passing it stores
                    // Hardware, so this branch does not run again on later calls.
                    if (SettingsManager.TransparencyLevel == SettingsManager.TransparencyLevel2.Auto && waitForReady)
                    {
                        if (WaitForReady() == false)
                        {
                            throw new ApplicationException();
                        }
                        SettingsManager.TransparencyLevel = SettingsManager.TransparencyLevel2.Hardware;
                        ApplyScale(168);
                    }
                }
                else if (Canvas == null || Canvas.State != RenderContext.ConnectionState.Detached)
                {
                    ReleaseContext(Canvas);
                    Canvas = new FallbackSession();
                }
            }
            catch
            {
                // Any attached device is shut down first. Auto becomes Software so the next call
                // skips DirectX, while Hardware stays as it was set.
                ReleaseContext(Canvas);
                if (SettingsManager.TransparencyLevel == SettingsManager.TransparencyLevel2.Auto)
                {
                    SettingsManager.TransparencyLevel = SettingsManager.TransparencyLevel2.Software;
                }
                // If the session was attached, ActiveHandle is pointed at the window's GDI device
                // context before the fallback session replaces it.
                if (Canvas.State == RenderContext.ConnectionState.Attached)
                {
                    ActiveHandle = NativeGdi.GetDC(ContextHandle);
                }
                Canvas = new FallbackSession();
            }
            // This runs after either path. In the constructor, AttachContext sets ActiveHandle and
            // TargetHandle again straight afterwards.
            Canvas.TargetHandle = ActiveHandle;
        }

        /// <summary>
        /// Tests the DirectX path by clearing the back surface, flipping once and timing two more
        /// flips. It returns true only when the mean of the two timings in microseconds is at least
        /// 8000. Integer division truncates, so 7999 and 8002 give 8000 and pass, while 2000 and
        /// 3000 give 2500 and fail. A null surface, a failed first flip or any exception gives
        /// false.
        /// </summary>
        private Boolean WaitForReady()
        {
            if (DirectXRenderer.BackSurface == IntPtr.Zero)
            {
                return false;
            }

            IntPtr surface = IntPtr.Zero;
            bool ready;
            try
            {
                surface = DirectXRenderer.LockSurface(DirectXRenderer.BackSurface);
                if (surface == IntPtr.Zero)
                {
                    return false;
                }

                Drawing2.Rect area = new Drawing2.Rect(0, 0, ClientSize.Width, ClientSize.Height);
                CopyPixels(surface, ref area);
                // The surface is unlocked before flipping, so it stays locked only while
                // CopyPixels writes to it.
                DirectXRenderer.UnlockSurface(DirectXRenderer.BackSurface, ref surface);

                if (DirectXRenderer.Flip(0, 0, ClientSize.Width, ClientSize.Height) != 0)
                {
                    return false;
                }

                // The results of the two timed flips are not checked; only how long they take
                // counts.
                long first = ReadTimer(Stopwatch);
                DirectXRenderer.Flip(0, 0, ClientSize.Width, ClientSize.Height);
                first = ElapsedSince(Stopwatch, ReadTimer(Stopwatch), first);

                long second = ReadTimer(Stopwatch);
                DirectXRenderer.Flip(0, 0, ClientSize.Width, ClientSize.Height);
                second = ElapsedSince(Stopwatch, ReadTimer(Stopwatch), second);

                ready = (first + second) / 2L >= 8000L;
            }
            catch
            {
                DirectXRenderer.UnlockSurface(DirectXRenderer.BackSurface, ref surface);
                ready = false;
            }
            return ready;
        }

        /// <summary>
        /// Creates the shared state the form's files use: the lock, the per-slot handle arrays and
        /// the value limits of the skin import.
        /// </summary>
        private static void PrepareStartup()
        {
            syncRoot = new Object();
            ItemList = new List<SlotAllocator>();
            // All four arrays have SlotAllocator.Modulus entries, so any index below that is valid
            // in each of them.
            ImageHandles = new IntPtr[SlotAllocator.Modulus];
            ClipOffsets = new IntPtr[SlotAllocator.Modulus];
            TileOffsets = new IntPtr[SlotAllocator.Modulus];
            tileSizes = new NativeGdi.NativeSize[SlotAllocator.Modulus];
            // Scroll positions kept while the plan (0) or a record (1) is open.
            scrollPositions = new Int32[2];
            pendingRefresh = true;
            // Coordinates are 16-bit, colour channels and font sizes one byte.
            maxLineLength = Int16.MaxValue;
            minFieldCount = Int16.MinValue;
            maxColorChannel = Byte.MaxValue;
            MaxFontSize = Byte.MaxValue;
        }

        /// <summary>
        /// A borderless window over the whole screen that takes the pointer, keys and activation.
        /// </summary>
        private void InitializeView(MainForm form)
        {
            form.FormBorderStyle = FormBorderStyle.None;
            // The window takes the primary screen's full bounds, and the constructor reads this
            // size back into Bounds.
            form.Size = GetScreenBounds(GetPrimaryScreen()).Size;
            form.MouseDown += new MouseEventHandler(form.OnMouseDown);
            form.MouseMove += new MouseEventHandler(form.HandleMouseMove);
            form.MouseUp += new MouseEventHandler(form.HandleMouseUp);
            // Mono hands the keys back to a window without controls only when it is first
            // activated, so after a tap, which may have shown a dialog, the window takes them.
            form.MouseUp += delegate { form.Focus(); };
            form.KeyDown += new KeyEventHandler(form.HandleKeyDown);
            form.Activated += new EventHandler(form.HandleActivated);
            form.Deactivate += new EventHandler(form.HandleDeactivate);
            // Painting runs under syncRoot, so it cannot overlap other code that locks the same
            // object. It draws the screen, then the board, then the status bar.
            form.Paint += delegate
            {
                lock (syncRoot)
                {
                    UpdateScreen();
                    RedrawBoard();
                    PaintStatusBar(ActionKind.None);
                }
            };
        }

        private void LoadResources()
        {
            // Only the container is created; nothing is added to it here.
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// The settings editor builds its first screen here; the other modes built theirs in the
        /// constructor.
        /// </summary>
        private void CompleteStartup()
        {
            if (ActiveMode == EditState.Caption)
            {
                ShowSettings();
            }
            PaintStatusBar(ActionKind.None);
        }

        private static IntPtr GetWindowHandle(Form form)
        {
            return form.Handle;
        }

        private static Size GetFormSize(Form form)
        {
            return form.Size;
        }

        private static Screen GetPrimaryScreen()
        {
            return Screen.PrimaryScreen;
        }

        private static Rectangle GetScreenBounds(Screen screen)
        {
            return screen.Bounds;
        }

        // A window not shown yet (the constructor's, before the message loop shows it) closes as
        // it loads.
        private static void CloseForm(Form form)
        {
            if (!form.Visible)
            {
                // Each call made before the form is shown adds another Load handler.
                form.Load += delegate { form.Close(); };
                return;
            }
            form.Close();
        }

        /// <summary>
        /// A DirectX session draws to the back surface, a GDI session to the window's device context.
        /// </summary>
        private static IntPtr AttachContext(RenderContext canvas, IntPtr window)
        {
            // Any non-zero RenderMode is treated as DirectX, and both branches store the target in
            // the session as well as returning it.
            if (canvas.RenderMode != 0)
            {
                return canvas.TargetHandle = DirectXRenderer.BackSurface;
            }
            return canvas.TargetHandle = NativeGdi.GetDC(window);
        }

        private static void ReleaseContext(RenderContext canvas)
        {
            // Null and unattached sessions are ignored, so ApplyMode can pass Canvas before any
            // session exists.
            if (canvas != null && canvas.State == RenderContext.ConnectionState.Attached)
            {
                DirectXRenderer.Shutdown();
            }
        }

        /// <summary>
        /// Clears the locked surface in the area, two bytes a pixel.
        /// </summary>
        private static void CopyPixels(IntPtr surface, ref Drawing2.Rect area)
        {
            // The length is width times height times two bytes, all zero, so a 480x800 area is
            // 768000 bytes. Exactly that many bytes are written from the start of the surface, so
            // the locked memory must be at least that large.
            int length = (area.Right - area.Left) * (area.Bottom - area.Top) * 2;
            Marshal.Copy(new byte[length], 0, surface, length);
        }

        private static long ReadTimer(HighResolutionTimer timer)
        {
            return timer.GetTimestamp();
        }

        private static long ElapsedSince(HighResolutionTimer timer, long now, long before)
        {
            // The arguments go in as (now, before), and WaitForReady passes the later reading
            // first.
            return timer.GetElapsedMicroseconds(now, before);
        }
    }
}
