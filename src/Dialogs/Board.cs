using System;
using System.Collections.Generic;

namespace Dialogs
{
    /// <summary>
    /// The rows the companion window shows, and the scroll state of that list: the list follows
    /// the pointer, keeps moving after a flick and springs back inside MinScroll..MaxScroll.
    /// </summary>
    internal class Board
    {
        // Lower-case names are further names for the same modes. A finished gesture is Idle again.
        public enum BoardMode
        {
            Idle = 0, Normal = Idle, none = Idle, released = Idle,
            Dragging = 1, dragging = Dragging,
            Ready = 2, xDragging = Ready,
            ScrollingForward = 3, ScrollForward = ScrollingForward,
            ScrollingBack = 4, ScrollBackward = ScrollingBack,
        }

        // A press on a moving list only stops it (Stop); on a still list it picks a row (None).
        public enum BoardCommand
        {
            None, Stop,
        }

        public static List<SortableRecord> Items = new List<SortableRecord>();

        public BoardMode Mode;
        // Gap between row groups.
        public int Spacing;
        // Last pointer step; after a release DeltaY is the speed of the flick.
        public int DeltaX;
        public int DeltaY;
        // Speed of the spring back into MinScroll..MaxScroll.
        public int Momentum;
        // True while a press on a row has not left the press point by more than Tolerance.
        public bool IsTap;
        public int ScrollPosition;
        public int MaxScroll;
        public int MinScroll;
        // Visible height of the list, pixels allowed past either end, pointer tolerance, loss of
        // speed per frame in percent, flick speed in 1/10000 and the highest flick speed.
        public int Height;
        public int Margin;
        public int Tolerance;
        public int Friction;
        public int Speed;
        public int MaxSpeed;
        private int startX, startY, lastX, lastY;

        public void SetPointer(int x, int y)
        {
            startX = lastX = x;
            startY = lastY = y;
            DeltaX = 0;
            IsTap = false;
        }

        public void TrackPointer(int x, int y)
        {
            DeltaX = x - lastX;
            DeltaY = y - lastY;
            lastX = x;
            lastY = y;
            if (Math.Abs(x - startX) > Tolerance || Math.Abs(y - startY) > Tolerance)
            {
                IsTap = false;
            }
            // The list follows the pointer once it is no longer a tap, up to Margin past an end.
            if (!IsTap)
            {
                ScrollBy(Math.Max(MinScroll - Margin, Math.Min(MaxScroll + Margin, ScrollPosition + DeltaY)) - ScrollPosition);
            }
        }

        public void ScrollBy(int step)
        {
            ScrollPosition += step;
        }

        public void ResetMomentum()
        {
            Momentum = 0;
        }

        /// <summary>
        /// Sets Momentum to a quarter of the way back inside the limits, at least one pixel, or
        /// to 0 inside them.
        /// </summary>
        public void Settle()
        {
            int target = Math.Max(MinScroll, Math.Min(MaxScroll, ScrollPosition));
            Momentum = (target - ScrollPosition) / 4;
            if (Momentum == 0)
            {
                Momentum = Math.Sign(target - ScrollPosition);
            }
        }

        public void Reset()
        {
            ScrollPosition = MaxScroll;
            DeltaY = 0;
            Momentum = 0;
        }

        /// <summary>
        /// Moves the list by the given number of frames: a flick slows by Friction percent per
        /// frame and ends at the limits, then the list springs back.
        /// </summary>
        public void Step(int frames)
        {
            for (; frames > 0; frames--)
            {
                if (DeltaY != 0)
                {
                    DeltaY = Math.Max(-MaxSpeed, Math.Min(MaxSpeed, DeltaY));
                    ScrollBy(DeltaY * Speed / 10000);
                    DeltaY = DeltaY * (100 - Friction) / 100;
                    if (ScrollPosition > MaxScroll + Margin || ScrollPosition < MinScroll - Margin)
                    {
                        DeltaY = 0;
                    }
                    continue;
                }
                Settle();
                ScrollBy(Momentum);
            }
        }

        /// <summary>
        /// Measures text in the font and keeps in codes how many of its characters fit in
        /// maxWidth; width gets their width in pixels.
        /// </summary>
        public static void RenderLabel(IntPtr hdc, ref List<short> codes, string text, IntPtr font, ushort maxWidth, ref int width, bool wrap)
        {
            NativeGdi.NativeSize size;
            NativeGdi.SelectObject(hdc, font);
            int count = text.Length;
            NativeGdi.GetTextExtentExPoint(hdc, text, count, maxWidth, IntPtr.Zero, IntPtr.Zero, out size);
            while (count > 0 && size.Width > maxWidth)
            {
                count--;
                NativeGdi.GetTextExtentExPoint(hdc, text, count, maxWidth, IntPtr.Zero, IntPtr.Zero, out size);
            }
            codes.Add((short)count);
            width = size.Width;
        }
    }
}
