/*
 * Lets shared code post local notifications and hear of received ones.
 */
using System;

namespace RenraLio
{
    public interface INotificationManager
    {
        event EventHandler NotificationReceived;

        void ScheduleNotification(string title, string message);
    }
}
