/*
 * Extension methods for DateTime: the later or earlier of two values, the days in a range, and the
 * first day of a value's week, month or year, each at midnight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class DateTimeHelpers
{
    public static DateTime GetMaxTime(this DateTime value, DateTime other) => value > other ? value : other;

    public static DateTime GetMinTime(this DateTime value, DateTime other) => value < other ? value : other;

    /// <summary>Each day from <paramref name="from"/> up to and including <paramref name="to"/>, on the given days of the week (all days when null).</summary>
    public static IEnumerable<DateTime> GetDatesBetween(this DateTime from, DateTime to, DayOfWeek[] daysOfWeek)
    {
        // The start's time of day is dropped, but the end is compared as it is. So Monday 15:00 to
        // Wednesday 00:00 yields Monday, Tuesday and Wednesday, and an end before the start yields
        // nothing.
        for (var date = from.Date; date <= to; date = date.AddDays(1))
        {
            if (daysOfWeek == null || daysOfWeek.Contains(date.DayOfWeek))
                yield return date;
        }
    }

    public static DateTime GetWeekFirstDate(this DateTime value, DayOfWeek firstDayOfWeek)
        => DateOnly.FromDateTime(value).WeekStart(firstDayOfWeek).ToDateTime(TimeOnly.MinValue);

    public static DateTime GetMonthFirstDate(this DateTime value)
        => DateOnly.FromDateTime(value).MonthStart().ToDateTime(TimeOnly.MinValue);

    public static DateTime GetYearFirstDate(this DateTime value) => new(value.Year, 1, 1);
}
