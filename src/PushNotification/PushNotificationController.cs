/*
 * Thin entry point over PushNotificationService, where each method forwards one call. The
 * registration, deletion and send calls catch any exception and write it to the console instead of
 * passing it on, while creating ids and starting or stopping the resend loop let exceptions
 * through.
 */
using System;
using System.Threading.Tasks;

namespace PushNotificationTest
{
    public class PushNotificationController
    {
        private readonly PushNotificationService _pushNotificationService;

        public PushNotificationController(PushNotificationService pushNotificationService)
        {
            _pushNotificationService = pushNotificationService;
        }

        public async Task<string> CreateRegistrationId()
        {
            return await _pushNotificationService.CreateRegistrationIdAsync();
        }
        
        /// <summary>
        /// Validation errors from the service, such as a missing handle, end up only on the
        /// console, and the caller's task still completes normally.
        /// </summary>
        public async Task RegisterDevice(DeviceRegistration device)
        {
            try
            {
                await _pushNotificationService.RegisterOrUpdateDevice(device);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public async Task DeleteRegistration(string registrationId)
        {
            try
            {
                await _pushNotificationService.DeleteRegistration(registrationId);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public async Task SendNotification(SendNotificationDetails details)
        {
            try
            {
                await _pushNotificationService.SendNotification(details);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Returns at once; the loop runs in the background until StopResendingUnsentNotifications
        /// is called.
        /// </summary>
        public void StartResendingUnsentNotifications()
        {
            _pushNotificationService.StartResendUnsentNotificationsTask();
        }

        public void StopResendingUnsentNotifications()
        {
            _pushNotificationService.StopResendUnsentNotificationsTask();
        }
    }
}
