using System;
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A calendar day.</summary>
public readonly record struct Date
{
    public Date(DateTime dateTime)
    {
        Value = DateOnly.FromDateTime(dateTime);
    }

    public DateOnly Value { get; }

    public int Year => Value.Year;

    public DateOnly ToDateOnly() => Value;

    public DateTime StartDateTime() => Value.ToDateTime(TimeOnly.MinValue);

    public override string ToString() => Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

public static class DateExtensions
{
    /// <summary>A date such as "2024-03-01".</summary>
    public static Date ToDate(this string value) => new(DateTime.Parse(value, CultureInfo.InvariantCulture));

    public static Date ToDate(this DateOnly value) => new(value.ToDateTime(TimeOnly.MinValue));

    public static DateOnly MonthStart(this DateOnly value) => new(value.Year, value.Month, 1);

    public static DateOnly WeekStart(this DateOnly value, DayOfWeek firstDayOfWeek)
        => value.AddDays(-(((int)value.DayOfWeek - (int)firstDayOfWeek + 7) % 7));

    public static DateOnly Today(this TimeZoneInfo timeZone) => DateOnly.FromDateTime(timeZone.Now());

    public static DateTime Now(this TimeZoneInfo timeZone) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
}
