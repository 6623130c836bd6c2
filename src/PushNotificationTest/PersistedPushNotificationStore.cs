/*
 * In-memory list of notifications shared with the service: sends add records, and the resend loop
 * reads the unsent ones oldest first.
 */
using System.Collections.Generic;
using System.Linq;

namespace PushNotificationTest
{
    public class PersistedPushNotificationStore
    {
        private readonly List<PersistedPushNotification> _notifications = new List<PersistedPushNotification>();

        public void Add(PersistedPushNotification notification)
        {
            _notifications.Add(notification);
        }
        
        /// <summary>
        /// Removes the record, so a notification sent on retry no longer appears as unsent.
        /// </summary>
        public void UpdateIsSentStatus(PersistedPushNotification notification)
        {
            _notifications.Remove(notification);
        }

        public IEnumerable<PersistedPushNotification> GetNotSentPushNotifications() 
        {
            return _notifications.Where(n => !n.IsSent).OrderBy(n => n.Date).ToList();
        }
    }
}
