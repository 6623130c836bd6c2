/*
 * Parameters of one send request; validation requires a sender, a client id and a non-null tag
 * array, while Content may be empty.
 */
using System;

namespace PushNotificationTest
{
    public class SendNotificationDetails
    {
        public string ClientId { get; set; }
        public string Sender { get; set; }
        public string[] Tags { get; set; }
        public string Content { get; set; }

        public void ThrowExceptionIfDataIsInvalid()
        {
            if (string.IsNullOrWhiteSpace(Sender)) throw new ArgumentNullException(nameof(Sender));
            if (string.IsNullOrWhiteSpace(ClientId)) throw new ArgumentNullException(nameof(ClientId));
            // An empty array passes and matches every registration.
            if (Tags == null) throw new ArgumentNullException(nameof(Tags));
        }
    }
}
