namespace Dialogs
{
    internal class Drawing2
    {
        /// <summary>
        /// Native RECT layout: left, top, right, bottom.
        /// </summary>
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public Rect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }
    }
}
