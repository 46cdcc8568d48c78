/*
 * Carries one user's devices and timelines, with the day start shift that the page uses to place
 * days.
 */
using System;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>A user's devices with their timelines.</summary>
public class PersonalTimelinesResult
{
    public string UserId { get; set; }

    public EnvironmentDetailsViewModel[] Environments { get; set; }

    public TimeSpan ShiftDayStart { get; set; }
}
