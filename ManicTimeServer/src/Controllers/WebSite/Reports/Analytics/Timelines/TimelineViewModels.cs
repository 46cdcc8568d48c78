/*
 * View models for the timeline pages: users with their devices and timelines, a timeline's
 * activities and groups, change markers, and ranges to delete in. The activity model is built
 * either from a stored report activity or from an external source activity, and both are brought
 * to the same name, group, active and billable fields. Row is filled in later by
 * TimelinesViewHelper.AssignActivityRows.
 */
using System;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelinesResult
{
    public UserEnvironmentsViewModel[] Users { get; set; }

    public TimeSpan ShiftDayStart { get; set; }
}

public class UserEnvironmentsViewModel
{
    public int UserId { get; set; }

    public string DisplayName { get; set; }

    public bool Archived { get; set; }

    public EnvironmentDetailsViewModel[] Environments { get; set; }
}

public class TimelineDetailsViewModel
{
    public string TimelineKey { get; set; }

    public string TimelineTypeName { get; set; }

    public string TimelineTypeDisplayName { get; set; }

    public TimelineDetailsActivityViewModel[] Activities { get; set; }

    public TimelineDetailsGroupViewModel[] Groups { get; set; }
}

/// <summary>An activity of the day; on a tag timeline its name is its tag combination's and its group the combination.</summary>
public class TimelineDetailsActivityViewModel
{
    public TimelineDetailsActivityViewModel(ActivityReportActivity activity, DateTime startTime, DateTime endTime, bool isTagTimeline)
    {
        StartTime = startTime;
        EndTime = endTime;
        // On a tag timeline with a group list, the name shown is the display name of the tag
        // combination instead of the activity's own name.
        Name = isTagTimeline && activity.GroupList != null ? activity.GroupList.Name.GetTagCombinationDisplayName() : activity.Name;
        // The group id comes from the group list when there is one, otherwise from the group. A
        // null id on the chosen source leaves GroupId null.
        GroupId = (activity.GroupList != null ? activity.GroupListId : activity.GroupId)?.ToString();
        // Comparing with false counts null as active, so only an explicit false marks the activity
        // inactive.
        IsActive = activity.IsActive != false;
        // Billing is judged only on tag timelines, using the group list's name when present and
        // otherwise the activity's name.
        IsBillable = isTagTimeline && (activity.GroupList?.Name ?? activity.Name).IsBillable();
    }

    public TimelineDetailsActivityViewModel(ExternalSourceActivity activity, DateTime startTime, DateTime endTime, bool isTagTimeline)
    {
        StartTime = startTime;
        EndTime = endTime;
        // An external activity without a name falls back to its description. External activities
        // are always marked active.
        Name = activity.Name ?? activity.Description;
        GroupId = activity.GroupId;
        IsActive = true;
        // Billing is judged on the name chosen above, so a description used as the name counts
        // too.
        IsBillable = isTagTimeline && Name.IsBillable();
    }

    public DateTime StartTime { get; }

    public DateTime EndTime { get; }

    public string Name { get; }

    public string GroupId { get; }

    public bool IsActive { get; }

    public bool IsBillable { get; }

    /// <summary>Overlapping activities get different rows.</summary>
    public int Row { get; set; }
}

public class TimelineDetailsGroupViewModel
{
    public string GroupId { get; set; }

    public string DisplayName { get; set; }

    public string Color { get; set; }

    public string Key { get; set; }

    public string ReportGroupType { get; set; }

    public bool IsBillable { get; set; }

    public string IconHash { get; set; }
}

public class TimelineLastChangeViewModel
{
    public TimelineLastChangeViewModel(string timelineKey, string lastChangeId)
    {
        TimelineKey = timelineKey;
        LastChangeId = lastChangeId;
    }

    public string TimelineKey { get; }

    public string LastChangeId { get; }
}

/// <summary>Timelines and ranges (JavaScript times) to delete in.</summary>
public class DeleteInRangeDto
{
    public string[] TimelineKeys { get; set; }

    public Interval<long>[] Selections { get; set; }
}
