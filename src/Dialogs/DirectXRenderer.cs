/*
 * Wraps a native DirectX library behind static methods that share one set of handles. Initialize
 * fills the device, front surface, back surface, palette and flip-flag fields through out
 * parameters and stores a vertical screen offset. Flip, CreateSurface and RestoreSurface then read
 * those fields, so Initialize must run first and Shutdown last. Flip and Blit build destination
 * and source rectangles and add ScreenOffset to the destination's second and fourth coordinates.
 * LockSurface and UnlockSurface bracket direct pixel access, and native status codes are returned
 * unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dialogs;

internal partial class DirectXRenderer
{
    public static IntPtr DeviceHandle;

    public static IntPtr FrontSurface;

    public static IntPtr BackSurface;

    public static IntPtr PaletteHandle;

    public static ushort FlipFlags;

    /// <summary>
    /// Added to destination rectangles in Flip and Blit. Initialize sets it before the native call,
    /// so the value is kept even if initialization fails.
    /// </summary>
    public static int ScreenOffset;

    public enum DisplayMode
    {
        Default = 0,
    }

    public enum SurfaceDescription
    {
    }

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_Init")]
    private static extern int NativeInit(IntPtr IDirectX, out IntPtr device, out IntPtr front, out IntPtr back, out IntPtr palette, int width, int height, DisplayMode mode, out ushort flip_flags, int option);

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_Release")]
    private static extern void NativeRelease(IntPtr device, IntPtr front, IntPtr back, IntPtr palette);

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_CreateSurface")]
    private static extern int NativeCreateSurface(IntPtr IDirectX, out IntPtr priv_surface, int width, int height, SurfaceDescription format);

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_ReleaseSurface")]
    private static extern void NativeReleaseSurface(IntPtr surface);

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_Flip")]
    private static extern int NativeFlip(IntPtr surface_dst, ref Drawing2.Rect dst_rect, IntPtr surface_src, ref Drawing2.Rect src_rect, ushort flags);

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_Blt")]
    private static extern int NativeBlt(IntPtr surface_dst, ref Drawing2.Rect dst_rect, IntPtr surface_src, ref Drawing2.Rect src_rect, uint flags);

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_Lock")]
    private static extern IntPtr NativeLock(IntPtr surface);

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_Unlock")]
    private static extern int NativeUnlock(IntPtr surface, IntPtr bits);

    [DllImport("DirectX.dll", EntryPoint = "IDirectX_Restore")]
    private static extern int NativeRestore(IntPtr device);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Initialize(IntPtr hwnd, int width, int height, int y_offset, DisplayMode format, int option)
    {
        ScreenOffset = y_offset;
        return NativeInit(hwnd, out DeviceHandle, out FrontSurface, out BackSurface, out PaletteHandle, width, height, format, out FlipFlags, option);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Shutdown()
    {
        // Releases all four handles in one native call. Zeroing them afterwards means later calls
        // pass zero handles rather than released ones.
        NativeRelease(DeviceHandle, FrontSurface, BackSurface, PaletteHandle);
        DeviceHandle = IntPtr.Zero;
        FrontSurface = IntPtr.Zero;
        BackSurface = IntPtr.Zero;
        PaletteHandle = IntPtr.Zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CreateSurface(out IntPtr priv_surface, int width, int height, SurfaceDescription format)
    {
        return NativeCreateSurface(DeviceHandle, out priv_surface, width, height, format);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReleaseSurface(IntPtr priv_surface)
    {
        NativeReleaseSurface(priv_surface);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Flip(int src_x, int src_y, int w, int h)
    {
        // The destination is the source rectangle shifted by ScreenOffset. With src_x 0, src_y 10,
        // w 100, h 50 and an offset of 20, the destination is (0, 30, 100, 80) and the source is
        // (0, 10, 100, 60).
        Drawing2.Rect dstRect = new(src_x, src_y + ScreenOffset, src_x + w, src_y + h + ScreenOffset);
        Drawing2.Rect srcRect = new(src_x, src_y, src_x + w, src_y + h);
        // Copies from the back surface to the front surface using the flags that the native init
        // returned.
        return NativeFlip(FrontSurface, ref dstRect, BackSurface, ref srcRect, FlipFlags);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Blit(IntPtr surface_dst, int y_offset_dst, int x_offset_dst, int width, int height, IntPtr surface_src, int y_offset_src, int x_offset_src, uint flags)
    {
        // The offset goes into the value that fills the rectangles' second and fourth coordinates,
        // matching the shift in Flip.
        x_offset_dst += ScreenOffset;
        Drawing2.Rect dstRect = new(y_offset_dst, x_offset_dst, y_offset_dst + width, x_offset_dst + height);
        Drawing2.Rect srcRect = new(y_offset_src, x_offset_src, y_offset_src + width, x_offset_src + height);
        return NativeBlt(surface_dst, ref dstRect, surface_src, ref srcRect, 0u);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IntPtr LockSurface(IntPtr surface)
    {
        return NativeLock(surface);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int UnlockSurface(IntPtr priv_surface, ref IntPtr bits)
    {
        // bits is the pointer that LockSurface returned. It is cleared after unlocking so the
        // caller holds no pointer into the unlocked surface.
        var result = NativeUnlock(priv_surface, bits);
        bits = IntPtr.Zero;
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int RestoreSurface()
    {
        return NativeRestore(DeviceHandle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public DirectXRenderer()
    {
        // Both overloads run on every construction; the one taking the instance has an empty body.
        RegisterInstance();
        RegisterInstance(this);
    }

    internal static bool IsEnabled()
    {
        return true;
    }

    internal static bool IsDisabled()
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void RegisterInstance()
    {
        Diagnostics2.AppConfig.Reset();
    }

    internal static void RegisterInstance(DirectXRenderer instance)
    {
    }
}
