// Stand-in for the host's helper classes: colours, dates, threads, IO retries, logging and descriptions.
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#rrggbb" to an RGB int.</summary>
        public static int ToRgb(string color) => Convert.ToInt32(color.TrimStart('#')[..6], 16);

        public static int ToArgb(string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class RandomColorGenerator
    {
        /// <summary>The same name always gives the same colour.</summary>
        public static int GetRandomColor(string name)
        {
            var random = new Random(name.Aggregate(17, (hash, c) => unchecked(hash * 31 + char.ToLowerInvariant(c))));
            return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes to the log file that the host sets, else to standard error.</summary>
    public static class ApplicationLog
    {
        public static string LogFilePath { get; set; }

        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());
        public static void WriteError(string message) => Write("ERROR", message);
        public static void WriteError(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);
        public static void WriteInfo(string message) => Write("INFO", message);
        public static void WriteInfo(string format, params object[] args) => Write("INFO", string.Format(format, args));

        private static void Write(string level, string message)
        {
            var line = $"{DateTime.Now:O} {level} {message}{Environment.NewLine}";
            lock (typeof(ApplicationLog))
            {
                if (LogFilePath == null)
                    Console.Error.Write(line);
                else
                    File.AppendAllText(LogFilePath, line);
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            GetPluginDetailsDescription(displayName, description);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>Dates are whole days since 1970-01-01; a day runs from its start plus the shift to the next day's.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) => DateTime.UnixEpoch.AddDays(date).Add(dayStartShift);

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => AsStartDateTime(date + 1, dayStartShift);

        /// <summary>The calendar date of the (shifted) day that holds the time.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift).Date;

        /// <summary>Undoes the day-start shift: the clock time a shifted day boundary stands for.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class ClockTimeExtensions
    {
        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Local ? time : time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>The calendar date of a time that carries no day-start shift.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    /// <summary>There is no COM here: every request for a running COM object fails as if none were registered.</summary>
    public static class MarshalEx
    {
        public static object GetActiveObject(string progId) =>
            throw new COMException($"No running COM object '{progId}': COM is not available on this platform.", unchecked((int)0x800401E3));
    }

    public static class ReflectionDynamicWrapperExtension
    {
    }

    public enum OlDefaultFolders
    {
        olFolderCalendar = 9
    }
}
