/*
 * Gives shared helpers for looking up strings from the strings resource and for formatting dates
 * with the invariant culture.
 */
using System;
using System.Globalization;
using L200XDesktopUI.Resources.Strings;

namespace L200XDesktopUI
{
    public static class Global
    {
        public static string GetString(string key)
        {
            return strings.ResourceManager.GetString(key);
        }

        public static string DateTimeToString(DateTime date, string format = null)
        {
            var defaultDateTimeFormat = "yyyy/MM/dd HH:mm:ss";
            var defaultUndefinedDateTimeString = "0000/00/00 00:00:00";
            // A null or empty format falls back to the default pattern.
            format = string.IsNullOrEmpty(format) ? defaultDateTimeFormat : format;
            var result = defaultUndefinedDateTimeString;
            try
            {
                // An invalid format string throws, and the exception is swallowed, so the caller
                // gets the all-zero placeholder instead of an exception.
                result = date.ToString(format, CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return result;
        }

    }

}
