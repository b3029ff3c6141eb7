/*
 * An Android foreground service whose start and stop are driven by intent actions and coordinated
 * with the rest of the app through MessagingCenter. A start action registers the service in the
 * foreground with an ongoing notification, marks it started, and subscribes to stop requests.
 * Stopping runs a handshake: it broadcasts a stop request and waits until both the file system and
 * antenna subsystems answer, then broadcasts SHUTDOWN and stops itself. A 15-second timer does the
 * same SHUTDOWN and stop whether or not both answers came. Ready queries get a reply only while
 * the service is marked started.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.OS;
using RalroNex.Messages;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalroNex.Droid
{
    [Service] // Don't forget this one! This tag declares our service to the Android OS, without it, Android won't know on which much less how to run our service
    public class UdpService : Service
    {
        /// <summary>
        /// Guards against registering the foreground notification twice; set after registration,
        /// cleared on stop and destroy, and read by the ready-query handler.
        /// </summary>
        bool isStarted;
        Handler handler;
        Action runnable;
        /// <summary>
        /// Replaced on every start command and cancelled in StopUdpService, so a start command must
        /// come before any stop.
        /// </summary>
        CancellationTokenSource _cts;
        DateTime _lastHeard = DateTime.UtcNow;
        public UdpService()
        {
            // Subscribed in the constructor, so ready queries are heard for the instance's whole
            // life, but the RESPONSE is sent only once isStarted is true.
            MessagingCenter.Subscribe<MsgSystemReady>(this, MsgSystemReady.REQUEST, (msg) =>
            {
                if (isStarted) { MessagingCenter.Send(new MsgSystemReady(), MsgSystemReady.RESPONSE); }
            });
        }

        private static readonly string TAG = typeof(UdpService).FullName;

        public override void OnCreate()
        {
            base.OnCreate();

            handler = new Handler();
            runnable = null;
        }

        /// <summary>
        /// Removes the notification, asks Android to stop the service, then cancels the token and
        /// clears the started flag.
        /// </summary>
        private void StopUdpService()
        {
            StopForeground(true);
            StopSelf();

            _cts.Cancel();
            isStarted = false;
        }

        /// <summary>
        /// Reset at the start of each ShutDown; each is set by a stop RESPONSE naming its
        /// subsystem.
        /// </summary>
        private bool FileSystemShutdown;
        private bool AntennaCommunicationShutdown;
        private void ShutDown()
        {
            FileSystemShutdown = false;
            AntennaCommunicationShutdown = false;
            // The response handler is subscribed before the REQUEST is sent, so replies sent
            // straight back are not missed.
            MessagingCenter.Subscribe<MsgStopRalroNex>(this, MsgStopRalroNex.RESPONSE, (msg) =>
            {
                if (msg.SubSystem == Subsystem.FILESYSTEM) FileSystemShutdown = true;
                if (msg.SubSystem == Subsystem.ANTENNA) AntennaCommunicationShutdown = true;

                // Example: the antenna answers first, so only its flag is set and nothing happens;
                // when the file system answers, both are true and SHUTDOWN is broadcast before the
                // service stops.
                if (FileSystemShutdown && AntennaCommunicationShutdown)
                {
                    MessagingCenter.Send(new MsgStopRalroNex(), MsgStopRalroNex.SHUTDOWN);
                    StopUdpService();
                }
            });
            MessagingCenter.Send(new MsgStopRalroNex(), MsgStopRalroNex.REQUEST);
            Task.Run(() =>
            {
                // Fallback: after 15000 ms it broadcasts SHUTDOWN and stops the service whatever
                // the subsystems have answered.
                Task.Delay(15000).ContinueWith(x =>
                {
                    MessagingCenter.Send(new MsgStopRalroNex(), MsgStopRalroNex.SHUTDOWN);
                    StopUdpService();
                });
            });
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            _cts = new CancellationTokenSource();
            // Actions are matched by exact string; any other action only creates a new token and
            // returns.
            if (intent.Action.Equals("RalroNex.action.START_UDP_SERVICE"))
            {
                if (!isStarted)
                {
                    _cts = new CancellationTokenSource();
                    RegisterForegroundService();
                    isStarted = true;
                }
            }
            else if (intent.Action.Equals("RalroNex.action.STOP_UDP_SERVICE"))
            {
                ShutDown();
            }

            // NotSticky means Android will not recreate the service after killing it.
            return StartCommandResult.NotSticky;
        }

        // This service does not support bindings
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        /// <summary>
        /// Runs when the user removes the app's task: starts the shutdown handshake, removes the
        /// notification, stops the service and ends the process.
        /// </summary>
        public override void OnTaskRemoved(Intent rootIntent)
        {
            ShutDown();
            // The StopForegroundFlags overload exists from API 24; older versions use the bool
            // form.
            if ((int)Build.VERSION.SdkInt >= 24)
            {
                StopForeground(StopForegroundFlags.Remove);
            }
            else
            {
                StopForeground(true);
            }

            StopSelf();
            base.OnDestroy();
            // Ends the whole app process, not just this service.
            Process.GetCurrentProcess().Kill();
        }

        public override void OnDestroy()
        {
            if (runnable != null)
                handler.RemoveCallbacks(runnable);
            NotificationManager manager = (NotificationManager)GetSystemService(Context.NotificationService);
            // Uses the same ID passed to StartForeground, so the ongoing notification is removed.
            manager.Cancel(Constants.UDP_SERVICE_RUNNING_NOTIFICATION_ID);
            isStarted = false;

            if ((int)Build.VERSION.SdkInt >= 24)
            {
                StopForeground(StopForegroundFlags.Remove);
            }
            else
            {
                StopForeground(true);
            }

            StopSelf();
            base.OnDestroy();
        }

        void RegisterForegroundService()
        {
            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            // The same string resource serves as both the channel ID and its display name.
            var channelForegroundServiceId = GetString(Resource.String.NotificationChannelForegroundServicesUDP);
            var channelForegroundServiceName = GetString(Resource.String.NotificationChannelForegroundServicesUDP);
            NotificationChannel channelForegroundService = new NotificationChannel(channelForegroundServiceId, channelForegroundServiceName, NotificationImportance.Default);
            // Passing null sound and attributes makes the channel silent.
            channelForegroundService.SetSound(null, null);
            channelForegroundService.Description = channelForegroundServiceName;
            notificationManager.CreateNotificationChannel(channelForegroundService);

            var notification = new Notification.Builder(this, channelForegroundServiceId)
                                    .SetContentTitle(this.Resources.GetString(Resource.String.NotificationChannelForegroundServicesUDP))
                                    .SetContentText(this.Resources.GetString(Resource.String.ServiceRunning))
                                    .SetSmallIcon(Resource.Drawable.abc_ab_share_pack_mtrl_alpha)
                                    .SetContentIntent(BuildIntentToShowMainActivity())
                                    .SetOngoing(true)
                                    .Build();

            // Enlist this instance of the service as a foreground service
            StartForeground(Constants.UDP_SERVICE_RUNNING_NOTIFICATION_ID, notification);

            // A MsgStopUdpService RESPONSE from elsewhere in the app starts the same shutdown
            // handshake.
            MessagingCenter.Subscribe<MsgStopUdpService>(this, MsgStopUdpService.RESPONSE, (msg) =>
            {
                ShutDown();
            });
        }
        #region Private Methods

        /// <summary>
        /// Builds the tap action for the notification: it opens MainActivity with an extra telling
        /// it the service was started.
        /// </summary>
        private PendingIntent BuildIntentToShowMainActivity()
        {
            var notificationIntent = new Intent(this, typeof(MainActivity));
            notificationIntent.SetAction("RalroNex.action.MAIN_ACTIVITY");
            notificationIntent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTask);
            notificationIntent.PutExtra("has_udp_service_been_started", true);
            // UpdateCurrent with request code 0 replaces the extras of a matching existing pending
            // intent.
            var pendingIntent = PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent);

            return pendingIntent;
        }

        #endregion
    }
}
