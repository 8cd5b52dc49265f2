namespace Dialogs
{
    /// <summary>
    /// Drawing with GDI (NativeGdi) into the window's device context.
    /// </summary>
    internal class FallbackSession : RenderContext
    {
        public FallbackSession()
        {
            State = ConnectionState.Detached;
        }
    }
}
