// Stand-in for the Microsoft.Azure.NotificationHubs package and the Azure Notification Hub behind it.
// The hub is kept in memory: clients made with the same connection string and hub name share it.
// Nothing is delivered to a device; a native send refuses a payload that is not well-formed JSON or XML,
// and counts the registrations that it reaches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Microsoft.Azure.NotificationHubs
{
    /// <summary>
    /// The connection string is neither parsed nor checked, and enableTestSend is ignored, unlike
    /// the library, which rejects a malformed connection string and uses test send to limit a send
    /// and return detailed results.
    /// </summary>
    public class NotificationHubClient
    {
        private static readonly Dictionary<string, List<RegistrationDescription>> Hubs = new Dictionary<string, List<RegistrationDescription>>();

        private readonly List<RegistrationDescription> _registrations;

        private NotificationHubClient(List<RegistrationDescription> registrations)
        {
            _registrations = registrations;
        }

        public static NotificationHubClient CreateClientFromConnectionString(string connectionString, string notificationHubPath, bool enableTestSend)
        {
            lock (Hubs)
            {
                string key = connectionString + "\n" + notificationHubPath;
                if (!Hubs.TryGetValue(key, out List<RegistrationDescription> registrations))
                {
                    registrations = new List<RegistrationDescription>();
                    Hubs.Add(key, registrations);
                }

                return new NotificationHubClient(registrations);
            }
        }

        /// <summary>
        /// The id is made locally, unlike the library, which asks the hub for it.
        /// </summary>
        public Task<string> CreateRegistrationIdAsync()
        {
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public Task CreateOrUpdateRegistrationAsync(RegistrationDescription registration)
        {
            lock (_registrations)
            {
                int index = _registrations.FindIndex(r => r.RegistrationId == registration.RegistrationId);
                if (index >= 0) _registrations[index] = registration;
                else _registrations.Add(registration);
            }

            return Task.CompletedTask;
        }

        public Task DeleteRegistrationAsync(string registrationId)
        {
            lock (_registrations)
            {
                _registrations.RemoveAll(r => r.RegistrationId == registrationId);
            }

            return Task.CompletedTask;
        }

        public Task<CollectionQueryResult<RegistrationDescription>> GetAllRegistrationsAsync(int top)
        {
            return GetAllRegistrationsAsync(null, top);
        }

        // The continuation token is the position of the first registration of the next page.
        public Task<CollectionQueryResult<RegistrationDescription>> GetAllRegistrationsAsync(string continuationToken, int top)
        {
            lock (_registrations)
            {
                int start = continuationToken == null ? 0 : int.Parse(continuationToken);
                List<RegistrationDescription> page = _registrations.Skip(start).Take(top).ToList();
                string next = start + page.Count < _registrations.Count ? (start + page.Count).ToString() : null;
                return Task.FromResult(new CollectionQueryResult<RegistrationDescription>(page, next));
            }
        }

        public Task<NotificationOutcome> SendWindowsNativeNotificationAsync(string windowsNativePayload)
        {
            XDocument.Parse(windowsNativePayload);
            return Send<WindowsRegistrationDescription>(null);
        }

        public Task<NotificationOutcome> SendWindowsNativeNotificationAsync(string windowsNativePayload, string tagExpression)
        {
            XDocument.Parse(windowsNativePayload);
            return Send<WindowsRegistrationDescription>(tagExpression);
        }

        public Task<NotificationOutcome> SendAppleNativeNotificationAsync(string jsonPayload, string tagExpression)
        {
            JsonDocument.Parse(jsonPayload).Dispose();
            return Send<AppleRegistrationDescription>(tagExpression);
        }

        public Task<NotificationOutcome> SendFcmNativeNotificationAsync(string jsonPayload, string tagExpression)
        {
            JsonDocument.Parse(jsonPayload).Dispose();
            return Send<FcmRegistrationDescription>(tagExpression);
        }

        public Task<NotificationOutcome> SendNotificationAsync(WindowsNotification notification)
        {
            return Send<WindowsRegistrationDescription>(null);
        }

        // Reaches the registrations of one platform that carry the tag, or all of them where no tag is given.
        private Task<NotificationOutcome> Send<TRegistration>(string tag) where TRegistration : RegistrationDescription
        {
            lock (_registrations)
            {
                // The tag expression is matched as one literal tag, unlike the hub, which also
                // takes expressions that join tags with &&, || and !.
                long reached = _registrations.OfType<TRegistration>().Count(r => tag == null || (r.Tags != null && r.Tags.Contains(tag)));
                return Task.FromResult(new NotificationOutcome { Success = reached });
            }
        }
    }
}
