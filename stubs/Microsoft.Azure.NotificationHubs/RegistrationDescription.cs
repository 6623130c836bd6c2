// Stand-in for the registrations of the Microsoft.Azure.NotificationHubs package and the Azure hub behind it.
// Each kind is made from the device's handle; the stand-in delivers nothing, so it keeps no handle.
using System.Collections.Generic;

namespace Microsoft.Azure.NotificationHubs
{
    public abstract class RegistrationDescription
    {
        public string RegistrationId { get; set; }

        public ISet<string> Tags { get; set; }
    }

    public class WindowsRegistrationDescription : RegistrationDescription
    {
        public WindowsRegistrationDescription(string channelUri)
        {
        }
    }

    public class AppleRegistrationDescription : RegistrationDescription
    {
        public AppleRegistrationDescription(string deviceToken)
        {
        }
    }

    public class FcmRegistrationDescription : RegistrationDescription
    {
        public FcmRegistrationDescription(string fcmRegistrationId)
        {
        }
    }
}
