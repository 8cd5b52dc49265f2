// Stand-in for Microsoft.WindowsMobile.Telephony: there is no phone, so Talk writes the number it
// would dial to standard output.
using System;

namespace Microsoft
{
}

namespace Microsoft.WindowsMobile
{
}

namespace Microsoft.WindowsMobile.Status
{
}

namespace Microsoft.WindowsMobile.PocketOutlook.MessageInterception
{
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
