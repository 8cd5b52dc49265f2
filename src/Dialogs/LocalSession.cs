namespace Dialogs
{
    /// <summary>
    /// Drawing through DirectXRenderer.
    /// </summary>
    internal class LocalSession : RenderContext
    {
        public LocalSession()
        {
            State = ConnectionState.Attached;
            RenderMode = 1;
        }
    }
}
