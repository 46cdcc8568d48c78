/*
 * Extensions for looping with or without an index, testing membership and splitting text into
 * lines, and conversions from JavaScript millisecond times.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class EnumerableHelpers
{
    public static void Each<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
            action(item);
    }

    public static void Each<T>(this IEnumerable<T> items, Action<T, int> action)
    {
        var index = 0;
        foreach (var item in items)
            action(item, index++);
    }

    public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);

    /// <summary>
    /// The separators are tried in the order given, so a CR LF pair counts as one line break rather
    /// than two.
    /// </summary>
    public static string[] SplitIntoLines(this string value, StringSplitOptions options)
        => value.Split(new[] { "\r\n", "\n", "\r" }, options);
}

/// <summary>
/// The offset argument is the browser's getTimezoneOffset, whose sign is the reverse of the UTC
/// offset: value 0 with offset -120 gives 02:00 at +02:00. The one-argument overload returns a
/// DateTime of unspecified kind.
/// </summary>
public static class JsonHelper
{
    /// <summary>A JavaScript time (milliseconds since 1970-01-01) as a DateTime.</summary>
    public static DateTime FromJsonDateTime(long value) => new DateTime(1970, 1, 1).AddMilliseconds(value);

    /// <summary>A JavaScript time with the browser's Date.getTimezoneOffset() in minutes.</summary>
    public static DateTimeOffset FromJsonDateTime(long value, int offset)
        => new DateTimeOffset(DateTime.UnixEpoch.AddMilliseconds(value)).ToOffset(TimeSpan.FromMinutes(-offset));
}
