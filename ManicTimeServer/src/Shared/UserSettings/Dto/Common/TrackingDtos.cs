namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

public class TrackingScheduleDto
{
    /// <summary>
    /// Days is null until set; a schedule read back from a source that lacks it holds null, not an
    /// empty array.
    /// </summary>
    public Day[] Days { get; set; }
}

/// <summary>The hours one weekday is tracked; DayOfWeek as System.DayOfWeek counts (0 is Sunday).</summary>
public class Day
{
    /// <summary>
    /// Serializers build the object through this empty constructor and then set the properties.
    /// </summary>
    public Day()
    {
    }

    public Day(int dayOfWeek, TrackingEnabledDto[] intervals)
    {
        DayOfWeek = dayOfWeek;
        Intervals = intervals;
    }

    public int DayOfWeek { get; set; }

    public TrackingEnabledDto[] Intervals { get; set; }
}

/// <summary>From and to as "hh:mm".</summary>
public class TrackingEnabledDto
{
    public TrackingEnabledDto()
    {
    }

    /// <summary>
    /// The strings are stored as given, with no parsing or check of the "hh:mm" form or of their
    /// order.
    /// </summary>
    public TrackingEnabledDto(string from, string to)
    {
        From = from;
        To = to;
    }

    public string From { get; set; }

    public string To { get; set; }
}

public class TrackingListsDto
{
    public bool IncludeChildProcesses { get; set; }

    public string[] ProcessWhitelist { get; set; }

    public string[] ProcessBlacklist { get; set; }

    public string[] WebsiteWhitelist { get; set; }

    public string[] WebsiteBlacklist { get; set; }
}
