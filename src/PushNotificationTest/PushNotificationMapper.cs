/*
 * Turns one send request and one hub registration into an unsent record, deriving the platform
 * name from the registration's description type.
 */
using Microsoft.Azure.NotificationHubs;
using System;

namespace PushNotificationTest
{
    public class PushNotificationMapper
    {
        public PersistedPushNotification Map(SendNotificationDetails details, RegistrationDescription description)
        {
            // Description types other than Windows, FCM and Apple give a null platform, which
            // later makes Enum.Parse throw when the record is sent.
            string platform = description switch
            {
                WindowsRegistrationDescription _ => MobilePlatform.Windows.ToString(),
                FcmRegistrationDescription _ => MobilePlatform.Android.ToString(),
                AppleRegistrationDescription _ => MobilePlatform.Apple.ToString(),
                _ => null
            };
            
            return new PersistedPushNotification
            {
                ClientId = details.ClientId,
                Date = DateTime.Now,
                Sender = details.Sender,
                Recipient = description.RegistrationId,
                RecipientPlatform = platform,
                Content = details.Content,
                IsSent = false
            };
        }
    }
}
