/*
 * Describes a notification with title and description, plus click and dismiss handlers.
 */
using System;

namespace Calverel.Common
{
    public interface INotification
    {
        string title { get; }
        string description { get; }

        EventHandler ClickedEventHandler { get; set; }
        EventHandler DismissedEventHandler { get; set; }
    }
}
