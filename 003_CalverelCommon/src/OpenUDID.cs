/*
 * Holds a process-wide identifier that can be set once: assignments are ignored while a value is
 * stored, and reading it unset logs an error and throws.
 */
using System;

namespace Calverel.Common
{
    public static class OpenUDID
    {
        private static string _udid;

        public static string Value
        {
            get 
            {
                if (string.IsNullOrEmpty(_udid))
                {
                    CalverelLogger.Error("udid is null or empty", null);
                    throw new Exception("Failed to generate machine identifier.\nPlease contact support@company.example.");
                }
                return _udid; 
            }
            set
            {
                // Null or empty assignments leave it unset, so the first non-empty value wins.
                if (string.IsNullOrEmpty(_udid))
                {
                    _udid = value;
                }
            }
        }
    }
}
