using System;

namespace Calverel.Common
{
    /// <summary>
    /// Log sinks that the host adds through InitLibrary.Logger; each is called with a message and
    /// an optional exception, and does nothing until a handler is added.
    /// </summary>
    public static class CalverelLogger
    {
        public delegate void LogDelegate(object message, Exception exception = null);

        public static LogDelegate Error = delegate { };
        public static LogDelegate Debug = delegate { };
        public static LogDelegate Fatal = delegate { };
        public static LogDelegate Info = delegate { };
    }
}
