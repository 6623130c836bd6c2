/*
 * Wraps a Notification Hubs client to register devices, send per-device native notifications and
 * retry failed ones. SendNotification loads every registration and keeps those carrying all
 * requested tags. It maps each one to a record, sends that record to the single registration, and
 * adds it to the shared store whether or not it was delivered. A background loop reads unsent
 * records from the same store at a fixed interval, resends them and removes those that succeed. It
 * is stopped through the shared cancellation token source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Azure.NotificationHubs;

namespace PushNotificationTest
{
    public class PushNotificationServiceOptions 
    {
        public string ConnectionString { get; set; }

        public string HubName { get; set; }

        /// <summary>
        /// Wait between resend passes; zero or negative values fall back to five minutes.
        /// </summary>
        public int ResendingTimeInMilliSecs { get; set; }
    }

    public class PushNotificationService
    {
        private readonly PersistedPushNotificationStore _persistedPushNotificationStore;
        private readonly NotificationHubClient _hubClient;
        private readonly PushNotificationMapper _mapper;
        private readonly int _resendingTimeInMilliSecs;

        private const string WindowsPhoneMessageTemplate =
    @"<wp:Notification xmlns:wp=""WPNotification"">
	<wp:Toast>
		<wp:Text1>
			{0}
		</wp:Text1>
	</wp:Toast>
</wp:Notification>";
        private const string WindowsMessageTemplate =
    @"<toast>
	<visual>
		<binding template=""ToastText01"">
			<text id=""1"">
				{0}
			</text>
		</binding>
	</visual>
</toast>";
        /// <summary>
        /// The JSON payloads are built by concatenation around the encoded content because
        /// String.Format would treat their literal braces as format items.
        /// </summary>
        private const string AppleMessageTemplateStart = "{\"aps\":{\"alert\":\"";
        private const string AppleMessageTemplateEnd = "\"}}";
        private const string AndroidMessageTemplateStart = "{\"data\":{\"message\":\"";
        private const string AndroidMessageTemplateEnd = "\"}}";

        /// <summary>
        /// One source for the service's lifetime: once cancelled it stays cancelled, so a later
        /// start of the resend loop does not run.
        /// </summary>
        private readonly CancellationTokenSource _token = new CancellationTokenSource();

        public PushNotificationService(PersistedPushNotificationStore persistedPushNotificationStore, PushNotificationServiceOptions options, PushNotificationMapper mapper)
        {
            _persistedPushNotificationStore = persistedPushNotificationStore;

            if (options == null) throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrEmpty(options.HubName)) throw new ArgumentNullException(nameof(options.HubName));
            if (string.IsNullOrEmpty(options.ConnectionString)) throw new ArgumentNullException(nameof(options.ConnectionString));

            _hubClient = NotificationHubClient.CreateClientFromConnectionString(options.ConnectionString, options.HubName, true);
            _mapper = mapper;
            // For example, 300000 is kept as is, while 0 or -1 becomes 5 * 60 * 1000 = 300000 ms.
            _resendingTimeInMilliSecs = options.ResendingTimeInMilliSecs > 0 ? options.ResendingTimeInMilliSecs : 5 * 60 * 1000;
        }

        public async Task<string> CreateRegistrationIdAsync()
        {
            return await _hubClient.CreateRegistrationIdAsync();
        }

        public async Task RegisterOrUpdateDevice(DeviceRegistration device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            device.ThrowExceptionIfDataIsInvalid();

            // Both Windows platforms register with a WNS description; an undefined enum value,
            // such as a cast integer, throws.
            RegistrationDescription registrationDescription = device.Platform switch
            {
                MobilePlatform.Windows => new WindowsRegistrationDescription(device.Handle),
                MobilePlatform.WindowsPhone => new WindowsRegistrationDescription(device.Handle),
                MobilePlatform.Apple => new AppleRegistrationDescription(device.Handle),
                MobilePlatform.Android => new FcmRegistrationDescription(device.Handle),
                _ => throw new Exception("Please provide correct platform name.")
            };
            registrationDescription.RegistrationId = device.RegistrationId;
            // Adding the registration id as a tag lets a send use it as a tag expression that
            // matches only this registration, and the client id and platform tags allow targeting
            // by those too. The HashSet drops duplicate user tags.
            registrationDescription.Tags = new HashSet<string> {device.RegistrationId, device.ClientId, device.Platform.ToString()};
            if (device.Tags != null) foreach (string tag in device.Tags) registrationDescription.Tags.Add(tag);

            await _hubClient.CreateOrUpdateRegistrationAsync(registrationDescription);
        }

        public async Task DeleteRegistration(string registrationId)
        {
            if (string.IsNullOrWhiteSpace(registrationId)) throw new ArgumentNullException(nameof(registrationId));

            await _hubClient.DeleteRegistrationAsync(registrationId);
        }

        public async Task SendNotification(SendNotificationDetails details)
        {
            if (details == null) throw new ArgumentNullException(nameof(details));
            details.ThrowExceptionIfDataIsInvalid();

            IEnumerable<RegistrationDescription> registrations = await GetRegistrationsForTags(details.Tags);

            foreach (RegistrationDescription registration in registrations)
            {
                PersistedPushNotification notification = _mapper.Map(details, registration);

                // A failure for one registration is logged and does not stop sending to the
                // others; the record is still stored with IsSent false so the resend loop retries
                // it.
                try
                {
                    if (await SendNotification(notification))
                    {
                        notification.IsSent = true;
                        Console.WriteLine("Message successfully sent.");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                _persistedPushNotificationStore.Add(notification);
            }
        }
        
        /// <summary>
        /// Pages through all registrations 100 at a time, following the continuation token until
        /// the hub returns none, then filters in memory.
        /// </summary>
        private async Task<IEnumerable<RegistrationDescription>> GetRegistrationsForTags(string[] tags)
        {
            CollectionQueryResult<RegistrationDescription> firstPage = await _hubClient.GetAllRegistrationsAsync(100);
            List<RegistrationDescription> allRegistrationDescriptions = firstPage.ToList();

            string continuationToken = firstPage.ContinuationToken;
            while (continuationToken != null)
            {
                CollectionQueryResult<RegistrationDescription> registrationDescriptions = await _hubClient.GetAllRegistrationsAsync(continuationToken, 100);
                continuationToken = registrationDescriptions.ContinuationToken;
                allRegistrationDescriptions.AddRange(registrationDescriptions);
            }

            // Keeps a registration only when none of the requested tags is missing from its tags.
            // For example, requested {tag1} against {id, client1, Windows, tag1} leaves nothing
            // after Except, so it matches. Against {id, client1, Windows}, tag1 remains and the
            // registration is dropped. An empty tag array matches every registration.
            return allRegistrationDescriptions.Where(registrationDescription => !tags.Except(registrationDescription.Tags).Any()).ToList();
        }
        
        /// <summary>
        /// Builds the platform's native payload with the content escaped for XML or JSON, then
        /// sends it using the recipient registration id as the tag expression. Returns true only
        /// when the hub reports exactly one successful delivery.
        /// </summary>
        private async Task<bool> SendNotification(PersistedPushNotification notification)
        {
            // Enum.Parse throws on a null or unknown platform name, so such records reach the
            // callers' catch blocks as exceptions rather than as false.
            object platformResult = Enum.Parse(typeof(MobilePlatform), notification.RecipientPlatform);
            NotificationOutcome outcome;

            if (platformResult is MobilePlatform platform)
            {
                string message;
                switch (platform)
                {
                    case MobilePlatform.Windows:
                        message = String.Format(WindowsMessageTemplate, SecurityElement.Escape(notification.Content));
                        outcome = await _hubClient.SendWindowsNativeNotificationAsync(message, notification.Recipient);
                        break;
                    case MobilePlatform.WindowsPhone:
                        message = String.Format(WindowsPhoneMessageTemplate, SecurityElement.Escape(notification.Content));
                        outcome = await _hubClient.SendWindowsNativeNotificationAsync(message, notification.Recipient);
                        break;
                    case MobilePlatform.Apple:
                        // JavaScriptStringEncode escapes quotes and backslashes, so content
                        // containing a double quote stays inside the alert string.
                        message = AppleMessageTemplateStart + HttpUtility.JavaScriptStringEncode(notification.Content) + AppleMessageTemplateEnd;
                        outcome = await _hubClient.SendAppleNativeNotificationAsync(message, notification.Recipient);
                        break;
                    case MobilePlatform.Android:
                        message = AndroidMessageTemplateStart + HttpUtility.JavaScriptStringEncode(notification.Content) + AndroidMessageTemplateEnd;
                        outcome = await _hubClient.SendFcmNativeNotificationAsync(message, notification.Recipient);
                        break;
                    default:
                        return false;
                }
            }
            else
            {
                return false;
            }

            return outcome != null && outcome.Success == 1;
        }

        public void StartResendUnsentNotificationsTask()
        {
            // The first resend pass runs immediately, and then the loop waits the interval.
            // Exceptions from a pass are logged and the loop continues. Cancellation throws out of
            // Task.Delay, outside the try, and ends the task.
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        await ResendUnsentNotifications();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                    await Task.Delay(_resendingTimeInMilliSecs, _token.Token);
                }
            }, _token.Token);
        }

        public void StopResendUnsentNotificationsTask()
        {
            _token.Cancel();
        }

        private async Task ResendUnsentNotifications()
        {
            // The store returns a new list, so removing sent records from the store during this
            // loop does not disturb the enumeration.
            IEnumerable<PersistedPushNotification> notifications = _persistedPushNotificationStore.GetNotSentPushNotifications();

            foreach (PersistedPushNotification notification in notifications)
            {
                try
                {
                    if (await SendNotification(notification))
                    {
                        notification.IsSent = true;
                        // Removes the record so later passes do not send it again; failed records
                        // stay and are retried on the next pass.
                        _persistedPushNotificationStore.UpdateIsSentStatus(notification);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }
    }
}
