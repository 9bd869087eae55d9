/*
 * Hands library notifications to a display delegate that the host supplies, and feeds it server
 * alerts that a timer polls for. Each poll parses the APIHelper.PollAlerts response into Alert
 * objects and passes them to NotificationManager.Show. EncryptionProgressForm only stores the
 * host's open, file-name and close callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Calverel.Common
{
    /// <summary>
    /// Hands notifications to the host's delegate, set through InitLibrary.InitNotificationManager.
    /// </summary>
    public static class NotificationManager
    {
        /// <summary>
        /// Null until the host calls SetShowNotificationDelegate, and until then Show drops every
        /// notification without an error.
        /// </summary>
        private static Action<INotification> _showNotification;

        public static void SetShowNotificationDelegate(Action<INotification> showNotification)
        {
            _showNotification = showNotification;
        }

        public static void Show(INotification notification)
        {
            if (_showNotification != null)
            {
                _showNotification(notification);
            }
        }
    }

    /// <summary>
    /// Polls the server's alerts every alert_poll_frequency seconds and shows each one. The body
    /// is {"alerts": [{"title": ..., "description": ...}, ...]}.
    /// </summary>
    public static class NotificationListener
    {
        private static Timer _pollTimer;

        /// <summary>
        /// The text must parse as whole seconds, or Convert.ToInt32 throws. The first call creates
        /// the timer. With "30", the first poll comes 30 s later and polls repeat every 30 s, and
        /// later calls only reschedule the same timer.
        /// </summary>
        public static void SetPollFrequency(string seconds)
        {
            var period = TimeSpan.FromSeconds(Convert.ToInt32(seconds));
            if (_pollTimer == null)
            {
                _pollTimer = new Timer(Poll, null, period, period);
            }
            else
            {
                _pollTimer.Change(period, period);
            }
        }

        /// <summary>
        /// The timer runs this on a thread-pool thread, where an unhandled exception would end the
        /// process, so every exception is caught and logged.
        /// </summary>
        private static void Poll(object state)
        {
            try
            {
                var response = APIHelper.PollAlerts();
                if (response == null)
                {
                    return;
                }

                var alerts = Json.ParseToObject(response)["alerts"] as List<object>;
                // A missing or non-list "alerts" value, or an entry that is not a dictionary or
                // lacks a title or description, throws here. The rest of this poll is then skipped
                // after logging.
                foreach (Dictionary<string, object> alert in alerts)
                {
                    NotificationManager.Show(new Alert(alert["title"] as string, alert["description"] as string));
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("NotificationListener Poll", e);
            }
        }

        private class Alert : INotification
        {
            public Alert(string title, string description)
            {
                this.title = title;
                this.description = description;
            }

            public string title { get; private set; }
            public string description { get; private set; }
            public EventHandler ClickedEventHandler { get; set; }
            public EventHandler DismissedEventHandler { get; set; }
        }
    }

    /// <summary>
    /// The host's progress window for long encryptions: open, show a file's name, close.
    /// </summary>
    public static class EncryptionProgressForm
    {
        private static Action _open;
        private static Action<string> _setFileName;
        private static Action<bool> _close;

        public static void Initialize(Action open, Action<string> setFileName, Action<bool> close)
        {
            _open = open;
            _setFileName = setFileName;
            _close = close;
        }
    }
}
