/*
 * Wraps a native DirectX.dll library in static methods that share one set of handle fields.
 * Initialize fills those fields and the inset, and must run before the other calls, which read
 * them. Shutdown releases the handles and resets them to IntPtr.Zero. CreateSurface and
 * ReleaseSurface manage extra surfaces, LockSurface and UnlockSurface bracket direct access to a
 * surface's bits, and Flip and Blit copy rectangles, shifting destination rows down by
 * windowInset.
 */
using System;
using System.Runtime.InteropServices;

namespace App
{
	#region DirectX

	internal partial class DisplaySurface 
	{
		
		/// <summary>
		/// Filled by Initialize from the first out handle of the native init call; CreateSurface
		/// and Restore pass it back to the library.
		/// </summary>
		public static IntPtr device;
		public static IntPtr primarySurface;
		public static IntPtr backSurface;
		public static IntPtr overlaySurface;
		/// <summary>
		/// Set through the PixelFormat out parameter at init and passed unchanged as the ColorKey
		/// argument of every Flip.
		/// </summary>
		public static ushort flags;
		/// <summary>
		/// Added to destination Y coordinates in Flip and Blit; only Initialize sets it.
		/// </summary>
		public static int windowInset;

		public enum Win32Flags
		{
			None = 0,
		}

		public enum SurfaceMemory
		{
		}


		[DllImport("DirectX.dll", EntryPoint="IDirectX_Init")]
		private static extern int IDirectX_Init(IntPtr ScreenObj, out IntPtr PrimarySrfcObj, out IntPtr BackBufferSrfcObj, out IntPtr PrimarySpriteSrfcObj, 
										out IntPtr BackBufferSpriteSrfcObj, int ScreenWidth, int ScreenHeight, Win32Flags WhichBuffer, out ushort PixelFormat, 										int MemSize);
		public static int Initialize(IntPtr ScreenObj, int ScreenWidth, int ScreenHeight, int iOffset, Win32Flags WhichBuffer, int MemSize)
		{
			// Stored before the native call, so the inset is set even when init returns a failure
			// code.
			windowInset = iOffset;
			return IDirectX_Init(ScreenObj, out device, out primarySurface, out backSurface, out overlaySurface, ScreenWidth, ScreenHeight, WhichBuffer, out flags, MemSize);
		}

		[DllImport("DirectX.dll", EntryPoint="IDirectX_Release")]
		private static extern void IDirectX_Release(IntPtr BackBufferSrfc, IntPtr PrimarySrfc, IntPtr BackBufferSpriteSrfc, IntPtr PrimarySpriteSrfc);
		public static void Shutdown()
		{
			IDirectX_Release(device, primarySurface, backSurface, overlaySurface);
			// Zeroing each handle after release means later calls pass IntPtr.Zero rather than a
			// released handle.
			device = IntPtr.Zero;
			primarySurface = IntPtr.Zero;
			backSurface = IntPtr.Zero;
			overlaySurface = IntPtr.Zero;
		}

		[DllImport("DirectX.dll", EntryPoint="IDirectX_CreateSurface")]
		private static extern int IDirectX_CreateSurface(IntPtr OldSurface, out IntPtr SurfaceObj, int Width, int Height, SurfaceMemory WhichBuffer);
		public static int CreateSurface(out IntPtr Surface, int Width, int Height, SurfaceMemory WhichBuffer)
		{
			return IDirectX_CreateSurface(device, out Surface, Width, Height, WhichBuffer);
		}

		[DllImport("DirectX.dll", EntryPoint="IDirectX_ReleaseSurface")]
		private static extern void IDirectX_ReleaseSurface(IntPtr SurfaceObj);
		public static void ReleaseSurface(IntPtr Surface)
		{
			IDirectX_ReleaseSurface(Surface);
		}
		
		[DllImport("DirectX.dll", EntryPoint="IDirectX_Flip")]
		private static extern int IDirectX_Flip(IntPtr PrimarySrfc, ref NativeMethods.BoundsRect SourceRect, IntPtr BackBufferSrfc, ref NativeMethods.BoundsRect DestRect, ushort ColorKey);
		/// <summary>
		/// Builds two rectangles of the same size, right being x plus width: with iXDest 10, iYDest
		/// 20, iWidth 100, iHeight 50 and windowInset 30, one spans (10,50)-(110,100) and the other
		/// (10,20)-(110,70).
		/// </summary>
		public static int Flip(int iXDest, int iYDest, int iWidth, int iHeight)
		{
			NativeMethods.BoundsRect DestRect = new NativeMethods.BoundsRect(iXDest, iYDest+windowInset, (iXDest+iWidth), (iYDest+iHeight+windowInset));
			NativeMethods.BoundsRect SourceRect = new NativeMethods.BoundsRect(iXDest, iYDest, (iXDest+iWidth), (iYDest+iHeight));

			return IDirectX_Flip( primarySurface, ref DestRect, backSurface, ref SourceRect, flags);
		}
		
		[DllImport("DirectX.dll", EntryPoint="IDirectX_Blt")]
		private static extern int IDirectX_Blt(IntPtr DestSrfc, ref NativeMethods.BoundsRect DestRect, IntPtr SrcSrfc, ref NativeMethods.BoundsRect SrcRect, uint BltType);
		/// <summary>
		/// The source rectangle starts at iXSrc,iYSrc and the destination at iXDst,iYDst plus
		/// windowInset, both iWidth by iHeight; Flag goes through as the native blit type.
		/// </summary>
		public static int Blit(IntPtr Surface, int iXDst, int iYDst, int iWidth, int iHeight, IntPtr BackbufferDC, int iXSrc, int iYSrc, uint Flag)
		{
			NativeMethods.BoundsRect DestRect = new NativeMethods.BoundsRect(iXDst, iYDst+windowInset, (iXDst+iWidth), (iYDst+iHeight+windowInset));
			NativeMethods.BoundsRect SourceRect = new NativeMethods.BoundsRect(iXSrc, iYSrc, (iXSrc+iWidth), (iYSrc+iHeight));

			return IDirectX_Blt(Surface, ref DestRect, BackbufferDC, ref SourceRect, Flag);
		}

		[DllImport("DirectX.dll", EntryPoint="IDirectX_Lock")]
		private static extern IntPtr IDirectX_Lock(IntPtr SurfaceObj);
		/// <summary>
		/// The returned pointer should be handed to UnlockSurface once access to the bits is
		/// finished.
		/// </summary>
		public static IntPtr LockSurface(IntPtr surface)
		{
			return IDirectX_Lock(surface);
		}

		[DllImport("DirectX.dll", EntryPoint="IDirectX_Unlock")]
		private static extern int IDirectX_Unlock(IntPtr SurfaceObj, IntPtr pBits);
		public static int UnlockSurface(IntPtr surface, ref IntPtr pbits)
		{
			int result = IDirectX_Unlock(surface, pbits);
			// Clears the caller's pointer through ref, so it holds no pointer to bits that are no
			// longer locked.
			pbits = IntPtr.Zero;
			return result;
		}		

		[DllImport("DirectX.dll", EntryPoint="IDirectX_Restore")]
		private static extern int IDirectX_Restore(IntPtr PrimarySrfc);
		/// <summary>
		/// Restores the handle held in device, not a surface chosen by the caller.
		/// </summary>
		public static int Restore()
		{
			return IDirectX_Restore(device);
		}		

	}
	#endregion
}
