/*
 * Declares the Windows CE GDI, shell and device functions the dialogs call through P/Invoke, with
 * structs and an enum that mirror the native COLORREF, SIZE, BLENDFUNCTION and BITMAP layouts so
 * they marshal by value or as out parameters. The declarations hold no state. Handles follow GDI
 * ownership: a DC from GetDC goes back through ReleaseDC, one from CreateCompatibleDC through
 * DeleteDC, and bitmaps and brushes through DeleteObject once they are no longer selected.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Dialogs
{
	internal partial class NativeGdi
	{
		#region Types
		/// <summary>
		/// A COLORREF: red in the low byte, green in bits 8 to 15, blue in bits 16 to 23, and the
		/// top byte left zero.
		/// </summary>
		public struct ColorRef
		{
			public uint Value;
			public ColorRef(byte red, byte green, byte blue)
			{
			  // Each byte is promoted to int before shifting, so nothing overflows; for example
			  // (255, 128, 0) gives 0xFF | 0x8000 | 0 = 0x000080FF.
			  Value = red | (uint)(green << 8) | (uint)(blue << 16);
			}
			public ColorRef(uint value)
			{
			  Value = value;
			}

			public void Set(byte red, byte green, byte blue)
			{
			      Value = red | (uint)(green << 8) | (uint)(blue << 16);
			}
			public void Set(NativeGdi.ColorRef color)
			{
			      Value = color.Value;
			}

		}
		/// <summary>
		/// Matches the native SIZE layout, two 32-bit ints, so GetTextExtentExPoint can fill it as
		/// an out parameter.
		/// </summary>
		public struct NativeSize
		{
			public int Width;
			public int Height;
			public NativeSize(int width, int height)
			{
			  Width = width; Height = height;
			}
			public void SetDimensions(int width, int height)
			{
			      Width = width; Height = height;
			}
			/// <summary>
			/// Copies only the bitmap's pixel dimensions; the Bitmap is not kept.
			/// </summary>
			public NativeSize(Bitmap bitmap)
			{
			  Width = bitmap.Width; Height = bitmap.Height;
			}
		}

		/// <summary>
		/// Two 16-bit values passed by value, as DrawLayout's corner arguments.
		/// </summary>
		public struct UShortPair
		{
			public ushort Horizontal;
			public ushort Vertical;
		public UShortPair(ushort horizontal, ushort vertical)
		{
		  Horizontal = horizontal; Vertical = vertical;
		}
		public void Assign(ushort horizontal, ushort vertical)
		{
		      Horizontal = horizontal; Vertical = vertical;
		}
		}

		/// <summary>
		/// Raster-operation codes for BitBlt and StretchBlt; the alias names share their values, so
		/// either name produces the same operation.
		/// </summary>
		public enum RasterOp : uint
		{
			SrcCopy = 0x00CC0020,
			SourceCopy = SrcCopy,
			NotSrcCopy = 0x00330008,
			SrcAnd = 0x008800C6,
			SourceAnd = SrcAnd,
			SourcePaint = 0x00EE0086,
		}

		/// <summary>
		/// BLENDFUNCTION, passed to AlphaBlend by value as four bytes; only the constant alpha
		/// varies (255 is opaque).
		/// </summary>
		public struct BlendFunction
		{
			public byte BlendOp;
			public byte BlendFlags;
			public byte SourceConstantAlpha;
			public byte AlphaFormat;
			public BlendFunction(byte alpha)
			{
			  // Zero BlendOp and AlphaFormat select source-over with no per-pixel alpha, so the
			  // constant alpha alone scales the whole source.
			  BlendOp = 0; BlendFlags = 0; SourceConstantAlpha = alpha; AlphaFormat = 0;
			}
		}

		/// <summary>
		/// BITMAP as GetObject fills it; callers pass its device size, 24.
		/// </summary>
		public struct BitmapInfo
		{
			public int Type;
			public int Width;
			public int Height;
			/// <summary>
			/// Bytes per scan line, which can exceed Width times bytes per pixel because rows are
			/// padded.
			/// </summary>
			public int WidthBytes;
			public ushort Planes;
			public ushort BitsPixel;
			public IntPtr Bits;
		}

		#endregion Types

		#region TFullScreen
		[DllImport("aygshell.dll")]
		public static extern bool SHFullScreen(IntPtr hwndRequester, uint state);
		#endregion TFullScreen

		#region Graphics
		[DllImport("coredll.dll")]
		public static extern IntPtr GetDC(IntPtr hWnd);
		[DllImport("coredll.dll")]
		public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
		[DllImport("coredll.dll")]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
		[DllImport("coredll.dll")]
		public static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, IntPtr bits);
		[DllImport("coredll.dll")]
		public static extern bool DeleteDC(IntPtr hdc);
		[DllImport("coredll.dll")]
		public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
		[DllImport("coredll.dll")]
		public static extern int BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, NativeGdi.RasterOp rasterOp);
		[DllImport("coredll.dll")]
		public static extern int StretchBlt(IntPtr hdcDest, int xDest, int yDest, int widthDest, int heightDest, IntPtr hdcSrc, int xSrc, int ySrc, int widthSrc, int heightSrc, NativeGdi.RasterOp rasterOp);
		[DllImport("coredll.dll")]
		public static extern int FillRect(IntPtr hdc, ref Drawing2.Rect rect, IntPtr brush);
		/// <summary>
		/// Returns the object previously selected; putting it back before the DC is deleted frees
		/// the new object for DeleteObject.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr gdiObject);
		[DllImport("coredll.dll")]
		public static extern bool DeleteObject(IntPtr gdiObject);
		[DllImport("coredll.dll")]
		public static extern uint SetTextAlign(IntPtr hdc, int align);
		[DllImport("coredll.dll")]
		public static extern bool ExtTextOut(IntPtr hdc, int x, int y, uint options, ref Drawing2.Rect clipRect, string text, int count, IntPtr dx);
		/// <summary>
		/// Lets callers pass IntPtr.Zero when no clipping rectangle is needed.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern bool ExtTextOut(IntPtr hdc, int x, int y, uint options, IntPtr clipRect, string text, int count, IntPtr dx);
		/// <summary>
		/// ColorRef marshals as its single 32-bit field, so it passes like a native COLORREF.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern IntPtr CreateSolidBrush(NativeGdi.ColorRef color);
		/// <summary>
		/// Takes the raw COLORREF, so callers pass ColorRef.Value; the previous text color is
		/// returned.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern uint SetTextColor(IntPtr hdc, uint color);
		/// <summary>
		/// fit and dx are pointers so IntPtr.Zero can skip those outputs; size receives the extent
		/// of the first count characters.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern int GetTextExtentExPoint(IntPtr hdc, char[] text, int count, int maxExtent, IntPtr fit, IntPtr dx, out NativeGdi.NativeSize size);
		[DllImport("coredll.dll")]
		public static extern int GetTextExtentExPoint(IntPtr hdc, string text, int count, int maxExtent, IntPtr fit, IntPtr dx, out NativeGdi.NativeSize size);
		[DllImport("coredll.dll")]
		public static extern uint SetBkColor(IntPtr hdc, uint color);
		[DllImport("coredll.dll")]
		public static extern int SetBkMode(IntPtr hdc, int mode);
		/// <summary>
		/// Scales the source rectangle to the destination rectangle while blending with the given
		/// BlendFunction.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern bool AlphaBlend(IntPtr hdcDest, int xDest, int yDest, int widthDest, int heightDest, IntPtr hdcSrc, int xSrc, int ySrc, int widthSrc, int heightSrc, NativeGdi.BlendFunction blend);
		[DllImport("coredll.dll")]
		public static extern int GetObject(IntPtr gdiObject, int size, out NativeGdi.BitmapInfo bitmap);
		[DllImport("coredll.dll")]
		public static extern int FillRect(IntPtr hdc, ref NativeMethods.BoundsRect rect, IntPtr brush);
		[DllImport("coredll.dll")]
		public static extern bool ExtTextOut(IntPtr hdc, int x, int y, uint options, ref NativeMethods.BoundsRect clipRect, string text, int count, IntPtr dx);
		/// <summary>
		/// Returns a bitmap handle that the caller deletes with DeleteObject.
		/// </summary>
		[DllImport("aygshell.dll")]
		public static extern IntPtr SHLoadImageFile(string fileName);
		#endregion Graphics

		#region Device
		/// <summary>
		/// Milliseconds since the system started; the uint wraps after about 49.7 days, so elapsed
		/// times should be computed by unsigned subtraction.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern uint GetTickCount();
		/// <summary>
		/// Synthesizes a key press or, with the key-up flag in flags, a release for the given
		/// virtual key.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern void keybd_event(byte virtualKey, byte scanCode, int flags, int extraInfo);
		/// <summary>
		/// Fills deviceId with the device's hash for applicationData (20 bytes for version 1);
		/// returns 0 on success.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern int GetDeviceUniqueID(byte[] applicationData, int applicationDataLength, int version, byte[] deviceId, out uint deviceIdLength);
		#endregion Device

		/// <summary>
		/// Draws the contacts window's framed label: the corners top-left, top-right, bottom-right
		/// and bottom-left, and the label size (FontLayoutLoader). It is the program's own helper,
		/// not a GDI call; like the GDI stand-in it draws no pixels, so it does nothing.
		/// </summary>
		public static void DrawLayout(IntPtr hdc, ref NativeGdi.NativeSize size, NativeGdi.UShortPair topLeft, NativeGdi.UShortPair topRight, NativeGdi.UShortPair bottomRight, NativeGdi.UShortPair bottomLeft, ushort width, ushort height, IntPtr context)
		{
		}
	}
}
