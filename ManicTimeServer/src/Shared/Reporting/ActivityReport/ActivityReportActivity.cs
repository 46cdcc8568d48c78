using System;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>An activity of a timeline's report; Group and GroupList are filled in when it is read.</summary>
public class ActivityReportActivity
{
    public int ActivityId { get; set; }

    public string TimelineKey { get; set; }

    public string TimelinePublishKey { get; set; }

    public string Name { get; set; }

    public int? GroupId { get; set; }

    /// <summary>
    /// Group and GroupList are not stored; only their ids persist, and ActivityReader sets the
    /// objects again on each read.
    /// </summary>
    [JsonIgnore]
    public ReportGroup Group { get; set; }

    public int? GroupListId { get; set; }

    [JsonIgnore]
    public ReportGroupList GroupList { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }

    /// <summary>False for the computer's inactive time, null when the timeline does not tell.</summary>
    public bool? IsActive { get; set; }

    /// <summary>
    /// Shallow copy: the clone shares its Group and GroupList objects with the original.
    /// </summary>
    public ActivityReportActivity Clone() => (ActivityReportActivity)MemberwiseClone();
}
