/*
 * Releases the form's native drawing resources and copies a backdrop into slot images.
 * CleanupBuffers runs the teardown in a fixed order: skin handles, then the window and canvas
 * handles, then each slot's buffers, then the item list, the active device context and finally the
 * canvas context. DrawTileRow copies BackdropBitmap vertically into the image of one item's slot,
 * wrapping at the surface height.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
namespace Dialogs
{
    internal partial class MainForm : Form
    {
        private void ReleaseSkinHandles()
        {
            // DeviceHandle is passed by reference as the third argument in every call here, so any
            // change ReleaseHandles makes to it carries into each later call.
            ReleaseHandles(ref GridHandle, ref SelectionHandle, ref DeviceHandle);
            ReleaseHandles(ref PaletteHandle, ref MarkerHandle, ref DeviceHandle);
            ReleaseHandles(ref TrailHandle, ref PointerHandle, ref DeviceHandle);
            ReleaseHandles(ref BackHandle, ref PreviewHandle, ref DeviceHandle);
            ReleaseHandles(ref FrontHandle, ref GuideHandle, ref DeviceHandle);
            ReleaseHandles(ref AccentBitmap, ref RulerHandle, ref DeviceHandle);
            ReleaseHandles(ref MutedBitmap, ref HatchHandle, ref DeviceHandle);
            ReleaseHandles(ref FrameBitmap, ref StrideHandle, ref DeviceHandle);
            ReleaseHandles(ref ShadowBitmap, ref WidthHandle, ref DeviceHandle);
            ReleaseHandles(ref HighlightBitmap, ref HeightHandle, ref DeviceHandle);
            ReleaseHandles(ref BackdropBitmap, ref NoiseHandle, ref DeviceHandle);
            ReleaseHandles(ref CursorHandle, ref GrainHandle, ref DeviceHandle);
            ReleaseHandles(ref HighlightHandle, ref RippleHandle, ref DeviceHandle);
            ReleaseHandles(ref BorderHandle, ref WaveHandle, ref DeviceHandle);
            ReleaseHandles(ref ShadowHandle, ref SpreadHandle, ref DeviceHandle);
            ReleaseHandles(ref TopHandle, ref ScaleHandle, ref DeviceHandle);
            ReleaseHandles(ref BottomHandle, ref OffsetHandle, ref DeviceHandle);
            ReleaseHandles(ref LeftHandle, ref SkewHandle, ref DeviceHandle);
            ReleaseHandles(ref RightHandle, ref FadeHandle, ref DeviceHandle);
            ReleaseHandles(ref HeaderHandle, ref TrimHandle, ref DeviceHandle);
            ReleaseHandles(ref FooterHandle, ref PadHandle, ref DeviceHandle);
            ReleaseHandles(ref LabelBitmap, ref DepthHandle, ref DeviceHandle);
            ReleaseHandles(ref TitleBitmap, ref AlphaHandle, ref DeviceHandle);
            ReleaseHandles(ref BorderBitmap, ref ShadeHandle, ref DeviceHandle);
            ReleaseHandles(ref HoverBitmap, ref TintHandle, ref DeviceHandle);
            ReleaseHandles(ref PressedBitmap, ref GlowHandle, ref DeviceHandle);
            ReleaseHandles(ref DisabledBitmap, ref BlurHandle, ref DeviceHandle);
            ReleaseHandles(ref DialogHandle, ref EdgeHandle, ref DeviceHandle);
            ReleaseHandles(ref SidebarHandle, ref InsetHandle, ref DeviceHandle);
            ReleaseHandles(ref ScrollbarHandle, ref OutsetHandle, ref DeviceHandle);
            ReleaseHandles(ref TooltipHandle, ref FillHandle, ref DeviceHandle);
            ReleaseHandles(ref ThumbHandle, ref StrokeHandle, ref DeviceHandle);
            // These seven handles go through the single-handle ReleaseHandle instead of the
            // grouped form.
            ReleaseHandle(ref DefaultFont);
            ReleaseHandle(ref SecondaryHandle);
            ReleaseHandle(ref LargeFont);
            ReleaseHandle(ref QuaternaryHandle);
            ReleaseHandle(ref ValueFont);
            ReleaseHandle(ref GutterHandle);
            ReleaseHandle(ref MarginHandle);
        }
        
        private void ReleaseGraphics(Graphics g)
        {
            // A null Graphics is skipped, so DisposeObject is only reached with a real object.
            if (g != null)
                DisposeObject(g);
        }
        
        private void CleanupBuffers()
        {
            // The shared tile and bitmap handles go first, then the per-slot buffers for every
            // slot below SlotAllocator.Modulus.
            ReleaseSkinHandles();
            ReleaseHandles(ref windowHandle, ref ClipHandle, ref CanvasHandle);
            // ImageHandles, ClipOffsets and TileOffsets must each hold at least Modulus entries,
            // or indexing throws; a Modulus of 0 runs no iterations.
            for (int i = 0; i < SlotAllocator.Modulus; i++)
            {
                ReleaseHandles(ref ImageHandles[i], ref ClipOffsets[i], ref TileOffsets[i]);
            }
            // A null list is left alone; TrimExcess after ClearList lets the list drop spare
            // capacity.
            if (ItemList != null)
            {
                ClearList(ItemList);
                ItemList.TrimExcess();
            }
            NativeGdi.ReleaseDC(ContextHandle, ActiveHandle);
            // Cleared right after, so ActiveHandle no longer holds the value that was passed
            // to it.
            ActiveHandle = IntPtr.Zero;
            // The canvas context is released only after the active device context has been
            // released and its field cleared.
            ReleaseContext(Canvas);
        }
        
        private static double ComputeScale()
        {
            // With a width of 1920 this gives about 5.208; the double numerator means a width of 0
            // yields infinity rather than an exception.
            return 10000.0 / SettingsManager.ScreenWidth;
        }
        
        private void ResetState()
        {
            ShowSettings();
        }
        
        private static void ReleaseActiveDC()
        {
            // Going through ReleaseWindowDC also zeroes the static ActiveHandle field after
            // releasing it.
            ReleaseWindowDC(ref ActiveHandle);
        }

        private static void DrawTileRow(int offset, int top, int height, int index)
        {
            // Example with surface height 100, offset 30 and height 250: passes copy 70 rows from
            // source row 30, then 100 from row 0, then 80 from row 0, stopping at 250 drawn.
            int sourceTop = offset;
            int segmentHeight = 0;
            int drawn = 0;
            // Repeat the backdrop vertically until the requested height is filled
            do
            {
                // Advances the destination by the previous segment; on the first pass
                // segmentHeight is 0, so top starts unchanged.
                top += segmentHeight;
                // Wraps the source row to the top of the backdrop; ActiveSurface.Height must be
                // positive or the modulo throws.
                sourceTop = (sourceTop + segmentHeight) % ActiveSurface.Height;
                segmentHeight = ActiveSurface.Height - sourceTop;
                // The last segment is cut to the rows still needed, so the copy never overshoots
                // height.
                if (segmentHeight > height - drawn)
                    segmentHeight = height - drawn;
                // The destination is the image of the slot that ItemList[index] refers to, written
                // at x 0 across the full surface width.
                NativeGdi.BitBlt(ImageHandles[ItemList[index].Slot], 0, top, ActiveSurface.Width, segmentHeight, BackdropBitmap, 0, sourceTop, NativeGdi.RasterOp.SrcCopy);
                drawn += segmentHeight;
            }
            while (drawn < height);
        }

        private static void ReleaseWindowDC(ref IntPtr hdc)
        {
            NativeGdi.ReleaseDC(ContextHandle, hdc);
            // Zeroing through ref clears the caller's variable, not just a local copy.
            hdc = IntPtr.Zero;
        }
    }
}
