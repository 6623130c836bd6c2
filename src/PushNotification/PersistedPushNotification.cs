/*
 * One notification addressed to one registration, recorded after each send attempt; IsSent decides
 * whether the resend loop retries it.
 */
using System;

namespace PushNotificationTest
{
    public class PersistedPushNotification
    {
        public string Id { get; set; }
        
        public string ClientId { get; set; }
        
        public string StorageId { get; set; }
        
        public DateTime Date { get; set; }
        
        public string Sender { get; set; }
        
        public string Recipient { get; set; }
        
        public string RecipientPlatform { get; set; }
        
        public string Content { get; set; }
        
        public bool IsSent { get; set; }
    }
}
