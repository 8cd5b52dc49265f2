using System;

namespace Dialogs
{
    /// <summary>
    /// Where the window draws: a DirectX surface (LocalSession) or the window's GDI device
    /// context (FallbackSession).
    /// </summary>
    internal class RenderContext
    {
        public enum ConnectionState
        {
            Detached, Attached,
        }

        public ConnectionState State;
        // The device context drawing goes to.
        public IntPtr TargetHandle;
        // Nonzero when TargetHandle is not a GDI device context.
        public int RenderMode;
    }
}
