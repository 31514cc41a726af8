// Stands in for Plugin.LocalNotification: keeps scheduled requests and shows each on the screen when its time comes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIns;

namespace Plugin.LocalNotification
{
    public enum NotificationCategoryType { None, Alarm, Reminder, Event, Status }

    public class NotificationRequestSchedule
    {
        public DateTime? NotifyTime { get; set; }
    }

    public class iOSOptions
    {
        public bool HideForegroundAlert { get; set; }
        public bool PlayForegroundSound { get; set; }
    }

    public class AndroidIcon
    {
        public string ResourceName { get; set; }
    }

    public class AndroidOptions
    {
        public AndroidIcon IconSmallName { get; } = new AndroidIcon();
        public AndroidIcon IconLargeName { get; } = new AndroidIcon();
    }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public int BadgeNumber { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public NotificationCategoryType CategoryType { get; set; }
        public NotificationRequestSchedule Schedule { get; } = new NotificationRequestSchedule();
        public iOSOptions iOS { get; } = new iOSOptions();
        public AndroidOptions Android { get; } = new AndroidOptions();
    }

    public static class LocalNotificationCenter
    {
        private static readonly Lazy<NotificationService> current = new Lazy<NotificationService>(() => new NotificationService());

        public static NotificationService Current => current.Value;
    }

    public class NotificationService
    {
        private readonly List<NotificationRequest> pending = new List<NotificationRequest>(), shown = new List<NotificationRequest>();
        private readonly Timer timer;

        /// <summary>
        /// Due requests are found by polling once a second, so one may appear up to a second late,
        /// whereas the plugin leaves timing to Android.
        /// </summary>
        internal NotificationService() => timer = new Timer(_ => ShowDue(), null, 1000, 1000);

        /// <summary>Requests scheduled and not yet shown.</summary>
        public IReadOnlyList<NotificationRequest> PendingNotifications { get { lock (pending) return pending.ToList(); } }

        /// <summary>Requests shown and not yet cleared.</summary>
        public IReadOnlyList<NotificationRequest> ShownNotifications { get { lock (pending) return shown.ToList(); } }

        public Task<bool> Show(NotificationRequest request)
        {
            lock (pending)
            {
                pending.RemoveAll(r => r.NotificationId == request.NotificationId);
                if (request.Schedule.NotifyTime.HasValue && request.Schedule.NotifyTime.Value <= DateTime.Now) return Task.FromResult(false);
                pending.Add(request);
            }
            if (!request.Schedule.NotifyTime.HasValue) ShowDue();
            return Task.FromResult(true);
        }

        public bool Cancel(params int[] notificationIds)
        {
            lock (pending) return pending.RemoveAll(r => notificationIds.Contains(r.NotificationId)) > 0;
        }

        public bool CancelAll()
        {
            lock (pending) pending.Clear();
            return true;
        }

        public bool Clear(params int[] notificationIds)
        {
            lock (pending) return shown.RemoveAll(r => notificationIds.Contains(r.NotificationId)) > 0;
        }

        public bool ClearAll()
        {
            lock (pending) shown.Clear();
            return true;
        }

        private void ShowDue()
        {
            List<NotificationRequest> due;
            lock (pending)
            {
                due = pending.Where(r => !r.Schedule.NotifyTime.HasValue || r.Schedule.NotifyTime.Value <= DateTime.Now).ToList();
                pending.RemoveAll(due.Contains);
                if (HostSettings.NotificationsOn)
                {
                    shown.RemoveAll(r => due.Any(d => d.NotificationId == r.NotificationId));
                    shown.AddRange(due);
                }
            }
            if (HostSettings.NotificationsOn)
                foreach (var r in due) HostSettings.Show("notification: " + r.Title + " - " + r.Description);
        }
    }
}

namespace Plugin.LocalNotification.EventArgs
{
    public class NotificationEventArgs : System.EventArgs
    {
    }
}
