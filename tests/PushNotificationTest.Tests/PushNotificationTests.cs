/*
 * xUnit tests drive Program, PushNotificationService and PushNotificationController against the
 * in-memory hub stub, and read what they print to learn how many devices a send reached. Each test
 * names its own hub, because the stub keeps its hubs in a static dictionary for the whole process,
 * and clients with the same connection string and hub name share one registration list. A test
 * client opened on the same hub name therefore sees what the service stored. It can also plant
 * registrations the service did not make.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Azure.NotificationHubs;
using PushNotificationTest;
using Xunit;

// These tests read the console, which is shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PushNotificationTest.Tests
{
    public class PushNotificationTests
    {
        private const string ConnectionString = "test connection string";
        private const string Sent = "Message successfully sent.";

        /// <summary>
        /// Console.Out is restored in finally, even when action throws, so later tests write to the
        /// real console again. On a throw the exception propagates and the captured text is lost.
        /// </summary>
        private static async Task<string> CaptureConsole(Func<Task> action)
        {
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                await action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        /// <summary>
        /// Escaping makes the '.' in texts such as "Message successfully sent." match only a dot.
        /// Matches do not overlap.
        /// </summary>
        private static int Count(string output, string text)
        {
            return Regex.Matches(output, Regex.Escape(text)).Count;
        }

        /// <summary>
        /// It is none of the stub's three platform kinds, so the stub's Send never counts it for
        /// any platform.
        /// </summary>
        private class OtherRegistrationDescription : RegistrationDescription
        {
        }

        /// <summary>
        /// The hub name is the only thing that keeps one test's registrations apart from another's.
        /// </summary>
        private static PushNotificationService CreateService(string hubName, PersistedPushNotificationStore store)
        {
            PushNotificationServiceOptions options = new PushNotificationServiceOptions { ConnectionString = ConnectionString, HubName = hubName };
            return new PushNotificationService(store, options, new PushNotificationMapper());
        }

        /// <summary>
        /// Every device gets the same client id and handle, so only the returned registration id
        /// tells them apart.
        /// </summary>
        private static async Task<string> Register(PushNotificationService service, MobilePlatform platform, string tag)
        {
            string id = await service.CreateRegistrationIdAsync();
            await service.RegisterOrUpdateDevice(new DeviceRegistration { RegistrationId = id, ClientId = "client", Handle = "handle", Platform = platform, Tags = new[] { tag } });
            return id;
        }

        private static SendNotificationDetails Details(string tag)
        {
            return new SendNotificationDetails { ClientId = "client", Sender = "test", Content = "hello", Tags = new[] { tag } };
        }

        [Fact]
        public async Task ProgramRunsTypedCommands()
        {
            TextReader originalIn = Console.In;
            // The trailing "exit" is the last command; the list after deleteall is what checks
            // that the registrations are gone.
            Console.SetIn(new StringReader("register\nregister\nlist\nsend\nsendsimple\nsilent\ndeleteall\nlist\nexit\n"));
            string output;
            try
            {
                output = await CaptureConsole(() => Program.Main(new string[0]));
            }
            finally
            {
                Console.SetIn(originalIn);
            }

            // The id is taken from the registration message, and two distinct ids show that the
            // two registers made separate registrations.
            string[] ids = Regex.Matches(output, "Device is registered with (.+) id\\.").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, ids.Distinct().Count());
            // Each id is printed when registered and by the first list, not by the list after deleteall.
            Assert.All(ids, id => Assert.Equal(2, Count(output, id)));
            Assert.Equal(2, Count(output, Sent));
            Assert.Equal(2, Count(output, "Successfully sent to 2 devices."));
        }

        [Fact]
        public async Task SendReachesEachPlatformThroughItsTagOnly()
        {
            PersistedPushNotificationStore store = new PersistedPushNotificationStore();
            PushNotificationService service = CreateService("platforms", store);
            // A registration of a kind that the mapper does not know fails to send; it is kept to resend, and the rest are sent.
            NotificationHubClient hub = NotificationHubClient.CreateClientFromConnectionString(ConnectionString, "platforms", true);
            await hub.CreateOrUpdateRegistrationAsync(new OtherRegistrationDescription { RegistrationId = "other", Tags = new HashSet<string> { "all" } });
            foreach (MobilePlatform platform in Enum.GetValues<MobilePlatform>()) await Register(service, platform, "all");
            SendNotificationDetails details = Details("all");
            // The quote and backslash would break JSON, and the markup would break XML, unless the
            // service escapes them; the stub parses Windows payloads as XML and Apple and FCM
            // payloads as JSON, and throws on malformed input.
            details.Content = "a \"quote\", a \\ and <b>&</b>";

            Assert.Equal(4, Count(await CaptureConsole(() => service.SendNotification(details)), Sent));
            Assert.Single(store.GetNotSentPushNotifications());
            // No registration carries "nobody", so the stub reaches none and nothing is reported
            // as sent.
            Assert.Equal(0, Count(await CaptureConsole(() => service.SendNotification(Details("nobody"))), Sent));
        }

        [Fact]
        public async Task SendReachesRegistrationsPastTheFirstPage()
        {
            PushNotificationService service = CreateService("pages", new PersistedPushNotificationStore());
            // To reach all 105, the service must keep following the stub's continuation token,
            // which is non-null while registrations remain after the page.
            for (int i = 0; i < 105; i++) await Register(service, MobilePlatform.Windows, "many");

            Assert.Equal(105, Count(await CaptureConsole(() => service.SendNotification(Details("many"))), Sent));
        }

        [Fact]
        public async Task InvalidDataThrowsAndRegistersOrSendsNothing()
        {
            PersistedPushNotificationStore store = new PersistedPushNotificationStore();
            PushNotificationService service = CreateService("invalid", store);
            // A handle of only whitespace is expected to be rejected with ArgumentNullException,
            // just as a null tag list is below.
            DeviceRegistration device = new DeviceRegistration { RegistrationId = "id", ClientId = "client", Handle = " ", Platform = MobilePlatform.Windows };
            SendNotificationDetails details = Details("any");
            details.Tags = null;

            await Assert.ThrowsAsync<ArgumentNullException>(() => service.RegisterOrUpdateDevice(device));
            await Assert.ThrowsAsync<ArgumentNullException>(() => service.SendNotification(details));

            NotificationHubClient hub = NotificationHubClient.CreateClientFromConnectionString(ConnectionString, "invalid", true);
            // One page of 100 is enough here, since the hub must hold no registration at all.
            Assert.Empty(await hub.GetAllRegistrationsAsync(100));
            Assert.Empty(store.GetNotSentPushNotifications());
        }

        [Fact]
        public async Task ControllerResendsUnsentNotificationsThatReachADevice()
        {
            PersistedPushNotificationStore store = new PersistedPushNotificationStore();
            PushNotificationService service = CreateService("resend", store);
            string id = await Register(service, MobilePlatform.Apple, "resend");
            // The three cases are stored in order: one with no platform, one addressed to the
            // registered Apple device, and one to an id that has no registration.
            PersistedPushNotification broken = new PersistedPushNotification { Recipient = id, Content = "no platform" };
            PersistedPushNotification reachable = new PersistedPushNotification { Recipient = id, RecipientPlatform = "Apple", Content = "hello" };
            PersistedPushNotification unreachable = new PersistedPushNotification { Recipient = "no such device", RecipientPlatform = "Apple", Content = "hello" };
            store.Add(broken);
            store.Add(reachable);
            store.Add(unreachable);
            PushNotificationController controller = new PushNotificationController(service);

            controller.StartResendingUnsentNotifications();
            // Resending runs in the background, so the test polls up to 50 times, 100 ms apart,
            // until the reachable notification leaves the store. The loop ends either way, and the
            // assert below fails if the notification is still there.
            for (int i = 0; i < 50 && store.GetNotSentPushNotifications().Contains(reachable); i++) await Task.Delay(100);
            controller.StopResendingUnsentNotifications();

            // Assert.Equal compares the sequences in order, so the store must keep the two
            // remaining notifications in the order they were added.
            Assert.Equal(new[] { broken, unreachable }, store.GetNotSentPushNotifications());
        }
    }
}
