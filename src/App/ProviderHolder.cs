using System.Runtime.CompilerServices;

namespace App
{
    /// <summary>
    /// Holds one phone notification event together with a generation number.
    /// </summary>
    class ProviderHolder
    {

        public PhoneStatusWindow.NotificationEvent Provider;

        public int Generation;

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public ProviderHolder()
        {
        }
    }
}
