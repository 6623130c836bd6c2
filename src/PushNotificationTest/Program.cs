/*
 * Console test harness that wires store, options, mapper, service and controller together, starts
 * the background resend loop, then reads commands in a loop. Some commands go through the
 * controller, which uses the service's own hub client. Others call a second hub client built from
 * the same options directly. Unrecognised input matches no case and just prompts again, and exit
 * stops the resend loop and ends Main.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Azure.NotificationHubs;

namespace PushNotificationTest
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            PersistedPushNotificationStore store = new PersistedPushNotificationStore();
            // A ResendingTimeInMilliSecs of 300000 gives a five-minute wait between resend passes,
            // the same as the service's default for non-positive values.
            PushNotificationServiceOptions options = new PushNotificationServiceOptions
            {
                ConnectionString = "insert connection string",
                HubName = "TestNotificationHub",
                ResendingTimeInMilliSecs = 300000
            }; 
            PushNotificationMapper mapper = new PushNotificationMapper();
            PushNotificationService service = new PushNotificationService(store, options, mapper);
            PushNotificationController controller = new PushNotificationController(service);
            // Started before the command loop so unsent notifications are retried while the
            // program waits for input.
            controller.StartResendingUnsentNotifications();

            NotificationHubClient hubClient = NotificationHubClient.CreateClientFromConnectionString(options.ConnectionString, options.HubName, true);

            while (true)
            {
                Console.WriteLine("Waiting for command...");
                string action = Console.ReadLine();

                switch (action)
                {
                    //register device for Windows 10 UWP notifications.
                    case "register":
                        // The registration id comes from the hub first; the service then adds that
                        // id, the client id and the platform name as tags next to tag1.
                        DeviceRegistration device = new DeviceRegistration
                        {
                            RegistrationId = await controller.CreateRegistrationId(),
                            ClientId = "client1",
                            Handle = "insert handle",
                            Platform = MobilePlatform.Windows,
                            Tags = new string[] { "tag1" }
                        };

                        await controller.RegisterDevice(device);
                        Console.WriteLine("Device is registered with " + device.RegistrationId + " id.");
                        break;

                    //send notification using Notification Hub API.
                    case "send":
                        // A registration must carry every listed tag to be targeted, so this
                        // reaches devices registered with tag1.
                        SendNotificationDetails details = new SendNotificationDetails
                        {
                            ClientId = "client1",
                            Content = "Test Message",
                            Sender = "PushNotificationTest",
                            Tags = new string[] { "tag1" }
                        };
                        
                        await controller.SendNotification(details);
                        break;

                    //send toast notification using Notification Hub.
                    case "sendsimple":
                        string toast = @"<?xml version=""1.0"" encoding=""utf-8""?>
                            <toast>
                            <visual><binding template=""ToastText01"">
                            <text id=""1"">Test message</text>
                            </binding>
                            </visual>
                            </toast>";

                        // Sent without a tag expression, so it goes to all Windows registrations;
                        // result.Success is the number of devices the hub reports as reached.
                        NotificationOutcome result = await hubClient.SendWindowsNativeNotificationAsync(toast);
                        Console.WriteLine(String.Format("Successfully sent to {0} devices.", result.Success));
                        break;

                    //send silent notification using Notification Hub
                    case "silent":
                        string silent = "silent message";

                        WindowsNotification notification = new WindowsNotification(silent);
                        // The wns/raw type makes WNS deliver the payload as a raw notification
                        // handed to the app rather than shown to the user.
                        notification.Headers = new Dictionary<string, string>
                        {
                            { "X-WNS-Type", "wns/raw" }
                        };

                        NotificationOutcome resultSilent = await hubClient.SendNotificationAsync(notification);
                        Console.WriteLine(String.Format("Successfully sent to {0} devices.", resultSilent.Success));
                        break;

                    //delete all registrations from Notification Hub.
                    case "deleteall":
                        // Only the first page of up to 100 registrations is fetched, so each
                        // deleteall run removes at most 100.
                        CollectionQueryResult<RegistrationDescription> registrationsToDelete = await hubClient.GetAllRegistrationsAsync(100);

                        foreach (RegistrationDescription registration in registrationsToDelete)
                        {
                            await controller.DeleteRegistration(registration.RegistrationId);
                        }
                        break;

                    //list all registrations from Notification Hub.
                    case "list":
                        // Lists the same first page of up to 100 ids.
                        CollectionQueryResult<RegistrationDescription> registrationsToList = await hubClient.GetAllRegistrationsAsync(100);

                        foreach (RegistrationDescription registration in registrationsToList)
                        {
                            Console.WriteLine(registration.RegistrationId);
                        }
                        break;

                    //exit from the app.
                    case "exit":
                        // Cancels the resend loop before returning so the background task stops
                        // between passes.
                        controller.StopResendingUnsentNotifications();
                        return;
                }
            }
        }
    }
}
