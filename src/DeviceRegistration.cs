/*
 * Holds one device's push registration data and checks that its three identifying strings are
 * present before the service builds a hub registration from it.
 */
using System;

namespace PushNotificationTest
{
    public enum MobilePlatform 
    {
        Windows,
        WindowsPhone,
        Apple,
        Android
    }

    public class DeviceRegistration
    {
        public string RegistrationId { get; set; }

        public string ClientId { get; set; }

        public string Handle { get; set; }

        public MobilePlatform Platform { get; set; }

        public string[] Tags { get; set; }

        /// <summary>
        /// Throws on a null, empty or whitespace registration id, client id or handle; Platform and
        /// Tags are not checked here.
        /// </summary>
        public void ThrowExceptionIfDataIsInvalid()
        {
            if (string.IsNullOrWhiteSpace(RegistrationId)) throw new ArgumentNullException(nameof(RegistrationId));
            if (string.IsNullOrWhiteSpace(ClientId)) throw new ArgumentNullException(nameof(ClientId));
            if (string.IsNullOrWhiteSpace(Handle)) throw new ArgumentNullException(nameof(Handle));
        }
    }
}
