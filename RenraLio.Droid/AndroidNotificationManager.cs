/*
 * Posts local notifications on Android and passes tapped ones back to shared code.
 * ScheduleNotification builds an intent for MainActivity that carries the title and message as
 * extras, wraps it in a pending intent and posts the notification. When the user taps it,
 * MainActivity reads those extras and calls ReceiveNotification, which raises
 * NotificationReceived. MainActivity reaches this object through the DependencyService
 * registration, so handlers on that instance hear the event.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using AndroidApp = Android.App.Application;

[assembly: Dependency(typeof(RenraLio.Droid.AndroidNotificationManager))]
namespace RenraLio.Droid
{
    public class AndroidNotificationManager : INotificationManager
    {
        public const string TitleKey = "title";
        public const string MessageKey = "message";
        const string ChannelId = "default";
        int messageId = 0;

        public event EventHandler NotificationReceived;

        public void ScheduleNotification(string title, string message)
        {
            var context = AndroidApp.Context;
            var manager = (NotificationManager)context.GetSystemService(Context.NotificationService);

            var intent = new Intent(context, typeof(MainActivity));
            intent.PutExtra(TitleKey, title);
            intent.PutExtra(MessageKey, message);
            // Each call gets a new number, starting at 1, and uses it as both the pending-intent
            // request code and the notification id, so notifications don't replace one another and
            // each keeps its own extras.
            messageId++;
            var pendingIntent = PendingIntent.GetActivity(context, messageId, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            Notification.Builder builder;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                manager.CreateNotificationChannel(new NotificationChannel(ChannelId, "RenraLio", NotificationImportance.Default));
                builder = new Notification.Builder(context, ChannelId);
            }
            else
                builder = new Notification.Builder(context);

            var notification = builder
                .SetContentIntent(pendingIntent)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetSmallIcon(Android.Resource.Drawable.IcDialogInfo)
                .SetAutoCancel(true)
                .Build();

            manager.Notify(messageId, notification);
        }

        public void ReceiveNotification(string title, string message)
        {
            NotificationReceived?.Invoke(this, new NotificationEventArgs { Title = title, Message = message });
        }
    }
}
