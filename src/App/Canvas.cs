using System;
using System.Threading;

namespace App
{
	/// <summary>
	/// Where the contacts window draws: with GDI straight into the window's device context
	/// (OfflineConnection), or through a DirectX back surface that is flipped onto the screen
	/// (StandardConnection). The GDI way is the one written here.
	/// </summary>
	internal abstract class Canvas
	{
		public enum ConnectionState
		{
			Offline, Standard,
		}

		public ConnectionState State;
		// The window's device context, once GetDC has handed it out.
		public IntPtr Window;
		// The DirectX back surface; zero when there is none.
		public IntPtr BackBuffer;

		public virtual int Open(IntPtr window, int width, int height, ushort offset, DisplaySurface.Win32Flags flags, int options)
		{
			return 0;
		}

		public virtual void Close()
		{
		}

		// A device context already given to the canvas (Window) is handed out again.
		public IntPtr GetDC(IntPtr window)
		{
			if (Window == IntPtr.Zero)
				Window = NativeGdi.GetDC(window);
			return Window;
		}

		public void ReleaseDC(IntPtr window, IntPtr dc)
		{
			NativeGdi.ReleaseDC(window, dc);
			Window = IntPtr.Zero;
		}

		// Lock and Unlock bracket a picture drawn for the window, so threads do not mix their
		// pieces.
		public void Lock()
		{
			Monitor.Enter(this);
		}

		public void Unlock()
		{
			Monitor.Exit(this);
		}

		// The device context that a picture for the window is drawn into: with GDI, the window's
		// own dc.
		public virtual IntPtr LockSurface(IntPtr surface, IntPtr dc)
		{
			return dc;
		}

		public virtual void UnlockSurface(IntPtr surface, ref IntPtr dc)
		{
		}

		// Shows that part of the picture on the screen; GDI drawing is there already.
		public virtual int Present(int x, int y, int width, int height)
		{
			return 0;
		}

		public static void DrawBitmap(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, NativeGdi.RasterOp rasterOp)
		{
			NativeGdi.BitBlt(hdcDest, xDest, yDest, width, height, hdcSrc, xSrc, ySrc, rasterOp);
		}

		public static void StretchBlt(IntPtr hdcDest, int xDest, int yDest, int widthDest, int heightDest, IntPtr hdcSrc, int xSrc, int ySrc, int widthSrc, int heightSrc, NativeGdi.RasterOp rasterOp)
		{
			NativeGdi.StretchBlt(hdcDest, xDest, yDest, widthDest, heightDest, hdcSrc, xSrc, ySrc, widthSrc, heightSrc, rasterOp);
		}
	}
}
