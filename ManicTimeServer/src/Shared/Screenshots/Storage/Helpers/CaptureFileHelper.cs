/*
 * Builds and parses the screenshot file names that carry a capture's metadata, so a storage folder
 * can be listed without any index. GetFileName joins the fields with underscores, and
 * TryParseFileName splits such a name back into the same values. TryParseFileName rejects any name
 * that does not fit the pattern exactly. A thumbnail shares its screenshot's name plus a suffix,
 * so one set of values locates both files.
 */
using System;
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

/// <summary>
/// Screenshot file names: "2024-05-14_08-30-00_+02-00_1920_1080_123456_1.png" (taken time with its offset, width, height,
/// file size, 1 or 0 for an application change; an unknown value is left empty). A thumbnail, the image scaled to the
/// maximum thumbnail size, has ".thumbnail" before the extension.
/// </summary>
public static class CaptureFileHelper
{
    public const string ThumbnailSuffix = ".thumbnail";

    private const string TimeFormat = "yyyy-MM-dd_HH-mm-ss";

    public static string GetFileName(DateTimeOffset time, int? width, int? height, long? fileSize, bool? appChanged,
        string extension, bool hasMaxSize = false)
    {
        // TimeSpan formatting writes no sign, so the sign is written separately and the absolute
        // offset follows; an offset of -05:30 becomes "-05-30".
        var offset = time.Offset;
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        // string.Join writes a null element as empty, so an unknown width leaves two underscores
        // in a row, as in "..._+02-00__1080_...".
        var name = string.Join("_",
            time.ToString(TimeFormat, CultureInfo.InvariantCulture),
            sign + offset.Duration().ToString("hh\\-mm", CultureInfo.InvariantCulture),
            width?.ToString(CultureInfo.InvariantCulture),
            height?.ToString(CultureInfo.InvariantCulture),
            fileSize?.ToString(CultureInfo.InvariantCulture),
            appChanged == null ? null : appChanged.Value ? "1" : "0");
        return name + (hasMaxSize ? ThumbnailSuffix : "") + "." + extension;
    }

    public static bool TryParseFileName(string fileName, out DateTimeOffset time, out int? width, out int? height,
        out long? fileSize, out bool? appChanged, out string extension, out bool hasMaxSize)
    {
        time = default;
        width = null;
        height = null;
        fileSize = null;
        appChanged = null;
        extension = null;
        hasMaxSize = false;

        // A null name gives -1, and no dot, a leading dot or a trailing dot leaves no name or no
        // extension, so each of these fails.
        var dot = fileName?.LastIndexOf('.') ?? -1;
        if (dot <= 0 || dot == fileName.Length - 1)
            return false;
        var name = fileName.Substring(0, dot);
        hasMaxSize = name.EndsWith(ThumbnailSuffix, StringComparison.OrdinalIgnoreCase);
        if (hasMaxSize)
            name = name.Substring(0, name.Length - ThumbnailSuffix.Length);

        // The time itself holds one underscore, so a full name splits into seven parts: date, time
        // of day, offset, width, height, file size and the application flag.
        var parts = name.Split('_');
        if (parts.Length != 7
            || !DateTime.TryParseExact(parts[0] + "_" + parts[1], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime)
            || parts[2].Length != 6 || (parts[2][0] != '+' && parts[2][0] != '-')
            || !TimeSpan.TryParseExact(parts[2].Substring(1), "hh\\-mm", CultureInfo.InvariantCulture, out var offset)
            || !TryParseOptional(parts[3], int.TryParse, out width)
            || !TryParseOptional(parts[4], int.TryParse, out height)
            || !TryParseOptional(parts[5], long.TryParse, out fileSize)
            || (parts[6] != "" && parts[6] != "0" && parts[6] != "1"))
        {
            // hasMaxSize was already set before the checks, so it is reset for every rejected
            // name.
            hasMaxSize = false;
            return false;
        }

        try
        {
            // The DateTimeOffset constructor throws for an offset beyond 14 hours, such as
            // "+15-00", or for a result outside its range; such a name counts as unparsed.
            time = new DateTimeOffset(localTime, parts[2][0] == '-' ? -offset : offset);
        }
        catch (ArgumentException)
        {
            hasMaxSize = false;
            return false;
        }
        appChanged = parts[6] == "" ? null : parts[6] == "1";
        extension = fileName.Substring(dot + 1);
        return true;
    }

    private delegate bool TryParse<T>(string value, NumberStyles style, IFormatProvider provider, out T result);

    private static bool TryParseOptional<T>(string value, TryParse<T> parse, out T? result) where T : struct
    {
        result = null;
        if (value == "")
            return true;
        // NumberStyles.None accepts digits only, so a sign, a space or a group separator fails the
        // whole name.
        if (!parse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            return false;
        result = parsed;
        return true;
    }
}
