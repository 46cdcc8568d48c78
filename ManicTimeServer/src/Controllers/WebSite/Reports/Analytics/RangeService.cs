using System;
using System.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>Work days and work-free days of the work-time settings.</summary>
public class RangeService
{
    private readonly DayOfWeek[] _workDays;

    public RangeService(DayOfWeek[] workDays)
    {
        _workDays = workDays;
    }

    /// <summary>
    /// A day is work-free only when not every day counts and its weekday is missing from the work
    /// days. With an empty work-day list, every day is work-free.
    /// </summary>
    public bool IsWorkFreeDay(Date date, bool allDaysAreWorkDays) => !allDaysAreWorkDays && !_workDays.Contains(date.Value.DayOfWeek);
}

/// <summary>
/// Each Create reads the settings snapshot at call time, so later changes to the settings need a
/// new service.
/// </summary>
public class RangeServiceProvider
{
    private readonly GlobalAppSettings _globalAppSettings;

    public RangeServiceProvider(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>A range service over the current settings (of the current tenant).</summary>
    public RangeService Create() => new(_globalAppSettings.GetSnapshot().GetWorkTimeWorkDays());
}
