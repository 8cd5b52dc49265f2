/*
 * Builds the GDI off-screen surfaces used for drawing: loads skin bitmaps into memory DCs, creates
 * blank, stacked and masked bitmap DCs, makes font handles, and releases these objects again. The
 * drawing builders and both font methods check the shared hasFailed flag first. After any failure
 * is reported through Navigate and sets the flag, they all return IntPtr.Zero without touching
 * GDI. Each builder that returns a DC also writes, through its ref bitmap parameter, the object
 * that the new bitmap displaced from that DC. The caller keeps that value so FreeHandleTriple can
 * swap it back in and delete the created bitmap.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace App
{
	internal partial class MainForm2 : Form
	{
		/// <summary>
		/// Returns a memory DC holding a copy of the named image, or IntPtr.Zero on failure, and
		/// sets size to that copy's dimensions. On success the loaded image and its temporary DC
		/// are already released.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private IntPtr LoadSkinBitmap(ref IntPtr bitmap, ref NativeGdi.NativeSize size, IntPtr hdc, ref string imageName)
		{
		  bool fromFile;
		  IntPtr image;
		  string path, resourceName;
		  NativeGdi.BitmapInfo info;
		  IntPtr sourceDc;
		  NativeGdi.NativeSize original;
		  IntPtr targetDc;
		  IntPtr result;
		  try
		  {
		    if (hasFailed)
		    {
		      result = IntPtr.Zero;
		    }
		    else
		    {
		      // Lookup order: a file beside the skins directory, then a file in the data
		      // directory, then a packed resource. Only a packed resource is ever rescaled below.
		      path = string.Concat(System.IO.Path.GetDirectoryName(ContactSettings.SkinsDirectory), AppStrings.Resources2.byz(21218), imageName);
		      fromFile = System.IO.File.Exists(path);
		      if (!fromFile)
		      {
		        path = string.Concat(ContactSettings.DataDirectory, imageName);
		        fromFile = System.IO.File.Exists(path);
		      }
		      if (fromFile)
		      {
		        image = NativeGdi.SHLoadImageFile(path);
		        if (NativeMethods.HandlesEqual(image, IntPtr.Zero))
		        {
		          Navigate(string.Concat(path, AppStrings.Resources2.byz(21260)));
		        }
		        else
		        {
		          NativeGdi.GetObject(image, 24, out info);
		          size.SetDimensions(info.Width, info.Height);
		        }
		      }
		      else
		      {
		        // Boards narrower than 320 use a separately prefixed resource name, loaded at its
		        // own size.
		        if (BoardRegion.Width < 320)
		        {
		          resourceName = string.Concat(AppStrings.Resources2.byz(21224), imageName);
		        }
		        else
		        {
		          resourceName = imageName;
		        }
		        image = LoadBitmapHandle(resourceName, out size.Width, out size.Height);
		        if (NativeMethods.HandlesEqual(image, IntPtr.Zero))
		        {
		          Navigate(string.Concat(path, AppStrings.Resources2.byz(21238)));
		        }
		      }
		      if (NativeMethods.HandlesEqual(image, IntPtr.Zero))
		      {
		        hasFailed = true;
		        result = IntPtr.Zero;
		      }
		      else
		      {
		        sourceDc = NativeGdi.CreateCompatibleDC(hdc);
		        // SelectObject returns the DC's previous object, so image now holds that default
		        // object, which FreeHandleTriple later needs to restore. The loaded bitmap is now
		        // selected in sourceDc.
		        image = NativeGdi.SelectObject(sourceDc, image);
		        original = new NativeGdi.NativeSize(size.Width, size.Height);
		        targetDc = NativeGdi.CreateCompatibleDC(hdc);
		        if (!fromFile && BoardRegion.Width == 320)
		        {
		          // Resources are scaled by 320/480 only when the board is exactly 320 wide; for
		          // example, 480x96 becomes 320x64 and 75x30 becomes 50x20.
		          size.SetDimensions((int)Math.Round(original.Width * 320d / 480d), (int)Math.Round(original.Height * 320d / 480d));
		        }
		        bitmap = NativeGdi.CreateCompatibleBitmap(hdc, size.Width, size.Height);
		        // bitmap now holds the object displaced from targetDc, not the new bitmap, which
		        // stays selected in the returned DC.
		        bitmap = NativeGdi.SelectObject(targetDc, bitmap);
		        if (!fromFile && BoardRegion.Width == 320)
		        {
		          Canvas.StretchBlt(targetDc, 0, 0, size.Width, size.Height, sourceDc, 0, 0, original.Width, original.Height, NativeGdi.RasterOp.SrcCopy);
		        }
		        else
		        {
		          NativeGdi.BitBlt(targetDc, 0, 0, size.Width, size.Height, sourceDc, 0, 0, NativeGdi.RasterOp.SrcCopy);
		        }
		        // Deselects and deletes the loaded image and deletes sourceDc. Only the copy in
		        // targetDc survives.
		        FreeHandleTriple(ref sourceDc, ref image, ref ScratchHandle);
		        result = targetDc;
		      }
		    }
		  }
		  catch
		  {
		    Navigate(SettingsLoader.DrawingErrorText);
		    hasFailed = true;
		    result = IntPtr.Zero;
		  }
		  return result;
		}

		/// <summary>
		/// Creates a blank width x height bitmap selected into a new memory DC, and records those
		/// dimensions in size.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private IntPtr CreateBitmapDc(ref IntPtr bitmap, ref NativeGdi.NativeSize size, IntPtr hdc, int width, int height)
		{
		  IntPtr dc, result;
		  try
		  {
		    if (hasFailed)
		    {
		      result = IntPtr.Zero;
		    }
		    else
		    {
		      bitmap = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
		      size.Width = width;
		      size.Height = height;
		      dc = NativeGdi.CreateCompatibleDC(hdc);
		      bitmap = NativeGdi.SelectObject(dc, bitmap);
		      result = dc;
		    }
		  }
		  catch
		  {
		    Navigate(SettingsLoader.DrawingErrorText);
		    hasFailed = true;
		    result = System.IntPtr.Zero;
		  }
		  return result;
		}

		/// <summary>
		/// Stacks the extra image under the current one in a new, taller DC. For example, 240x100
		/// plus 200x40 gives a 240x140 result, with the extra drawn at y=100.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private IntPtr BlitRegion(IntPtr dc, ref IntPtr bitmap, ref NativeGdi.NativeSize size, IntPtr hdc, IntPtr extraDc, NativeGdi.NativeSize extraSize)
		{
		  int width, height;
		  IntPtr newBitmap;
		  IntPtr newDc;
		  IntPtr result;
		  try
		  {
		    if (hasFailed)
		    {
		      result = IntPtr.Zero;
		    }
		    else
		    {
		      width = size.Width;
		      // The width stays size.Width, so any part of the extra image wider than the current
		      // one is cut off.
		      height = size.Height + extraSize.Height;
		      newBitmap = NativeGdi.CreateCompatibleBitmap(hdc, width, height);
		      newDc = NativeGdi.CreateCompatibleDC(hdc);
		      newBitmap = NativeGdi.SelectObject(newDc, newBitmap);
		      NativeGdi.BitBlt(newDc, 0, 0, size.Width, size.Height, dc, 0, 0, NativeGdi.RasterOp.SrcCopy);
		      NativeGdi.BitBlt(newDc, 0, size.Height, extraSize.Width, extraSize.Height, extraDc, 0, 0, NativeGdi.RasterOp.SrcCopy);
		      // The old DC and its bitmap are released, so afterwards only the returned DC and the
		      // updated bitmap and size describe the image.
		      FreeHandleTriple(ref dc, ref bitmap, ref ScratchHandle);
		      bitmap = newBitmap;
		      size.SetDimensions(width, height);
		      result = newDc;
		    }
		  }
		  catch
		  {
		    Navigate(SettingsLoader.DrawingErrorText);
		    hasFailed = true;
		    result = System.IntPtr.Zero;
		  }
		  return result;
		}

		/// <summary>
		/// Turns sourceDc into a masked image and returns a DC holding the matching inverted mask.
		/// Both are monochrome results of comparing each pixel against background.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private IntPtr BuildMask(ref IntPtr bitmap, IntPtr hdc, IntPtr sourceDc, NativeGdi.NativeSize size, NativeGdi.ColorRef background)
		{
		  IntPtr maskDc, mask, targetDc, result;
		  if (hasFailed)
		  {
		    return System.IntPtr.Zero;
		  }
		  maskDc = NativeGdi.CreateCompatibleDC(hdc);
		  // A 1-plane, 1-bit bitmap, so copying into it sets each bit by whether the source pixel
		  // equals the source DC's background color.
		  mask = NativeGdi.CreateBitmap(size.Width, size.Height, 1u, 1u, System.IntPtr.Zero);
		  mask = NativeGdi.SelectObject(maskDc, mask);
		  try
		  {
		    NativeGdi.ColorRef previous = new NativeGdi.ColorRef(0, 0, 0);
		    // During a color-to-monochrome copy, GDI compares pixels against this background
		    // color, so it must be set before the next BitBlt.
		    previous.Value = NativeGdi.SetBkColor(sourceDc, background.Value);
		    // NotSrcCopy inverts the comparison, making background-colored pixels 0 and all other
		    // pixels 1 in the mask.
		    NativeGdi.BitBlt(maskDc, 0, 0, size.Width, size.Height, sourceDc, 0, 0, NativeGdi.RasterOp.NotSrcCopy);
		    // Restores the previous background color so later drawing on sourceDc is not affected.
		    NativeGdi.SetBkColor(sourceDc, previous.Value);
		    targetDc = NativeGdi.CreateCompatibleDC(hdc);
		    bitmap = NativeGdi.CreateCompatibleBitmap(hdc, size.Width, size.Height);
		    bitmap = NativeGdi.SelectObject(targetDc, bitmap);
		    // Modifies sourceDc in place: ANDing with the mask, expanded with the DC's current
		    // colors, clears the background-colored pixels.
		    NativeGdi.BitBlt(sourceDc, 0, 0, size.Width, size.Height, maskDc, 0, 0, NativeGdi.RasterOp.SrcAnd);
		    // The target receives the inverse of the mask, with background areas set and image
		    // areas clear.
		    NativeGdi.BitBlt(targetDc, 0, 0, size.Width, size.Height, maskDc, 0, 0, NativeGdi.RasterOp.NotSrcCopy);
		    FreeHandleTriple(ref maskDc, ref mask, ref ScratchHandle);
		    result = targetDc;
		  }
		  catch
		  {
		    Navigate(SettingsLoader.DrawingErrorText);
		    hasFailed = true;
		    FreeHandleTriple(ref maskDc, ref mask, ref ScratchHandle);
		    result = System.IntPtr.Zero;
		  }
		  return result;
		}

		/// <summary>
		/// Builds a managed Font and converts it to a GDI font handle. The size argument is passed
		/// as the Font's em size, and the caller owns the returned handle.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private IntPtr CreateFontHandle(string familyName, int size, FontStyle style)
		{
		  IntPtr handle = IntPtr.Zero;
		  IntPtr result;
		  try
		  {
		    if (hasFailed)
		    {
		      result = IntPtr.Zero;
		    }
		    else
		    {
		      Font font = new Font(familyName, size, style);
		      try
		      {
		        if (font == null)
		        {
		          Navigate(SettingsLoader.DrawingErrorText);
		          hasFailed = true;
		          return System.IntPtr.Zero;
		        }
		        handle = font.ToHfont();
		      }
		      finally
		      {
		        if (font != null)
		        {
		          // The managed Font is disposed in every case, including after the early return.
		          // Only its handle is returned.
		          font.Dispose();
		        }
		      }
		      result = handle;
		    }
		  }
		  catch
		  {
		    Navigate(SettingsLoader.DrawingErrorText);
		    hasFailed = true;
		    result = System.IntPtr.Zero;
		  }
		  return result;
		}

		/// <summary>
		/// Converts an existing Font to a new GDI handle without disposing the Font. A null font
		/// counts as a drawing failure.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private IntPtr GetFontHandle(Font font)
		{
		  IntPtr handle, result;
		  try
		  {
		    if (hasFailed)
		    {
		      result = IntPtr.Zero;
		    }
		    else
		    {
		      if (font == null)
		      {
		        Navigate(SettingsLoader.DrawingErrorText);
		        hasFailed = true;
		        result = IntPtr.Zero;
		      }
		      else
		      {
		        handle = font.ToHfont();
		        result = handle;
		      }
		    }
		  }
		  catch
		  {
		    Navigate(SettingsLoader.DrawingErrorText);
		    hasFailed = true;
		    result = IntPtr.Zero;
		  }
		  return result;
		}

		/// <summary>
		/// Selects a saved object back into dc and clears the variable. Nothing is deleted, so
		/// whatever handle displaces stays alive.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void FreeHandle(IntPtr dc, ref IntPtr handle)
		{
		  if (handle != System.IntPtr.Zero)
		  {
		    NativeGdi.SelectObject(dc, handle);
		    handle = System.IntPtr.Zero;
		  }
		}

		/// <summary>
		/// Selecting extra first displaces the current object, which is then deleted. Selecting
		/// bitmap back in then displaces extra, which is also deleted, before the DC itself is
		/// deleted. Each released variable is set to zero.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void FreeHandleTriple(ref IntPtr dc, ref IntPtr bitmap, ref IntPtr extra)
		{
		  if (extra != System.IntPtr.Zero)
		  {
		    NativeGdi.DeleteObject(NativeGdi.SelectObject(dc, extra));
		    extra = System.IntPtr.Zero;
		  }
		  if (bitmap != System.IntPtr.Zero)
		  {
		    NativeGdi.DeleteObject(NativeGdi.SelectObject(dc, bitmap));
		    bitmap = System.IntPtr.Zero;
		  }
		  if (dc != System.IntPtr.Zero)
		  {
		    NativeGdi.DeleteDC(dc);
		    dc = System.IntPtr.Zero;
		  }
		}

		/// <summary>
		/// Unlike FreeHandleTriple, the object that extra displaces is not deleted, and extra is
		/// never cleared. It is then displaced by bitmap and deleted in the next step.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void FreeHandlePair(ref IntPtr dc, ref IntPtr bitmap, ref IntPtr extra)
		{
		  if (extra != System.IntPtr.Zero)
		  {
		    NativeGdi.SelectObject(dc, extra);
		  }
		  if (bitmap != System.IntPtr.Zero)
		  {
		    NativeGdi.DeleteObject(NativeGdi.SelectObject(dc, bitmap));
		    bitmap = System.IntPtr.Zero;
		  }
		  if (dc != System.IntPtr.Zero)
		  {
		    NativeGdi.DeleteDC(dc);
		    dc = System.IntPtr.Zero;
		  }
		}

		/// <summary>
		/// Deletes a standalone GDI object, such as a font handle, and zeroes the variable so a
		/// second call does nothing.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void FreeHandleSafe(ref IntPtr handle)
		{
		  if (handle != System.IntPtr.Zero)
		  {
		    NativeGdi.DeleteObject(handle);
		    handle = System.IntPtr.Zero;
		  }
		}
	}
}
