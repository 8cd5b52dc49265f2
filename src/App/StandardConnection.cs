using System;

namespace App
{
	/// <summary>
	/// Drawing through DisplaySurface (DirectX.dll): the window's pictures are drawn into the back
	/// surface and flipped onto the screen.
	/// </summary>
	internal class StandardConnection : Canvas
	{
		public StandardConnection()
		{
			State = ConnectionState.Standard;
		}

		public override int Open(IntPtr window, int width, int height, ushort offset, DisplaySurface.Win32Flags flags, int options)
		{
			int result = DisplaySurface.Initialize(window, width, height, offset, flags, options);
			BackBuffer = DisplaySurface.backSurface;
			return result;
		}

		public override void Close()
		{
			DisplaySurface.Shutdown();
			BackBuffer = IntPtr.Zero;
		}

		public override IntPtr LockSurface(IntPtr surface, IntPtr dc)
		{
			return DisplaySurface.LockSurface(surface);
		}

		public override void UnlockSurface(IntPtr surface, ref IntPtr dc)
		{
			DisplaySurface.UnlockSurface(surface, ref dc);
		}

		public override int Present(int x, int y, int width, int height)
		{
			return DisplaySurface.Flip(x, y, width, height);
		}
	}
}
