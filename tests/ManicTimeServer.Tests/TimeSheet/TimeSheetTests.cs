/*
 * Checks how TotalsColumnGenerator turns a date range into day, week or month columns and maps
 * dates onto them, and how TimeSheetToText flattens tag nodes into a header row plus value rows in
 * hours.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.TimeSheet;
using Xunit;

namespace ManicTimeServer.Tests.TimeSheet;

public class TimeSheetTests
{
    private static readonly DayOfWeek[] Workdays =
        { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };

    /// <summary>
    /// All dates fall in 2024, where 1 January is a Monday and February has 29 days.
    /// </summary>
    private static DateTime D(int month, int day) => new(2024, month, day);

    [Fact]
    public void DayColumnsMapWorkdaysAndSkipTheWeekend()
    {
        var generator = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Day, D(1, 1), D(1, 7), Workdays);

        // 1 to 7 January runs Monday to Sunday. The five workdays get columns 0 to 4, and Saturday
        // and Sunday map to -1.
        Assert.Equal(5, generator.ColumnsCount);
        Assert.Equal(new[] { 0, 1, 2, 3, 4, -1, -1 }, Enumerable.Range(1, 7).Select(d => generator.GetColumnIndex(D(1, d))));
        // Asking for 3 to 20 January yields only the 3rd, 4th and 5th: the generator's range ends
        // on the 7th, and the 6th and 7th are weekend days.
        Assert.Equal(Enumerable.Range(3, 3).Select(d => D(1, d)), generator.DatesInRange(D(1, 3), D(1, 20)));
    }

    [Fact]
    public void WeekAndMonthColumnsStartOnTheirFirstDates()
    {
        var weeks = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Week, D(1, 3), D(1, 20), null);
        // Wednesday 3 January rounds back to the week of Monday 1 January. Sunday 14 January still
        // belongs to the week starting the 8th, column 1.
        Assert.Equal(new[] { D(1, 1), D(1, 8), D(1, 15) }, weeks.Columns);
        Assert.Equal(1, weeks.GetColumnIndex(D(1, 14)));

        var months = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Month, D(1, 15), D(3, 2), null);
        // A range from 15 January to 2 March gives one column per month starting on the 1st. Leap
        // day 29 February lands in column 1.
        Assert.Equal(new[] { D(1, 1), D(2, 1), D(3, 1) }, months.Columns);
        Assert.Equal(1, months.GetColumnIndex(D(2, 29)));
    }

    [Fact]
    public async Task GetTextWritesHeaderAndRowsInHours()
    {
        var translation = await new TranslationService().GetTranslationWithoutInvoice("en");
        var generator = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Month, D(1, 1), D(2, 10), null);
        var columns = new[] { new GeneratedColumn("Project", "Tag"), new GeneratedColumn("Task", "Tag") };
        var nodes = new[]
        {
            new TagNode { ["Project"] = "Alpha", ["Task"] = "Design", RoundedPartialTotals = new[] { 3600d, 1800d }, Total = 5400, Comments = "first" },
            new TagNode { ["Project"] = "Alpha", ["Task"] = "Build", RoundedPartialTotals = new[] { 0d, 7200d }, Total = 7200 },
            new TagNode { ["Project"] = "All", ["Task"] = "ignored", IsTotalsNode = true, RoundedPartialTotals = new[] { 3600d, 9000d }, Total = 12600 },
        };

        // Totals arrive in seconds and come out in hours: 3600 becomes 1.0, 1800 becomes 0.5 and
        // 5400 becomes 1.5.
        var rows = TimeSheetToText.GetText(nodes, columns, generator.GetTotalsHeaderNames(translation), true, true, translation);

        // The header holds the tag columns, one dated column per month, Total and Notes, each with
        // its type.
        var header = rows[0].Cast<TimesheetHeader>().ToArray();
        Assert.Equal(new object[] { "Project", "Task", D(1, 1), D(2, 1), "Total", "Notes" }, header.Select(h => h.Value));
        Assert.Equal(new[] { "Tag", "Tag", "Total", "Total", "Total", "Notes" }, header.Select(h => h.Type));
        Assert.Equal(new object[] { "Alpha", "Design", 1.0, 0.5, 1.5, "first" }, rows[1]);
        // A node without comments gets null in the Notes column.
        Assert.Equal(new object[] { "Alpha", "Build", 0.0, 2.0, 2.0, null }, rows[2]);
        // For the totals node the second tag column is written as an empty string, so its
        // "ignored" value is dropped.
        Assert.Equal(new object[] { "All", "", 1.0, 2.5, 3.5, null }, rows[3]);
    }
}
