// Stand-in for Microsoft.WindowsMobile.Telephony: there is no phone, so Talk writes the number it
// would dial to standard output.
using System;

// The program imports these two namespaces without using a type from them; a namespace exists only
// through a type in it.
namespace Microsoft.WindowsMobile.Status
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.WindowsMobile.PocketOutlook.MessageInterception
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.WindowsMobile.Telephony
{
    public class Phone
    {
        public void Talk(string phoneNumber)
        {
            Talk(phoneNumber, false);
        }

        public void Talk(string phoneNumber, bool showPrompt)
        {
            Console.Out.WriteLine("Phone.Talk " + phoneNumber);
            Console.Out.Flush();
        }
    }
}
