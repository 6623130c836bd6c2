// Stand-in for the results and notifications of the Microsoft.Azure.NotificationHubs package and the Azure hub behind it.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Azure.NotificationHubs
{
    public class CollectionQueryResult<T> : IEnumerable<T>
    {
        private readonly IList<T> _items;

        internal CollectionQueryResult(IList<T> items, string continuationToken)
        {
            _items = items;
            ContinuationToken = continuationToken;
        }

        public string ContinuationToken { get; }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class NotificationOutcome
    {
        public long Success { get; set; }
    }

    public class WindowsNotification
    {
        /// <summary>
        /// The body is dropped, unlike the library, which keeps it in the notification's Body.
        /// </summary>
        public WindowsNotification(string body)
        {
        }

        public Dictionary<string, string> Headers { get; set; }
    }
}
