/*
 * Turns a timeline owner's Google Calendar events into one group of external-source activities for
 * a requested time range. The owner's calendar id comes from the owner's settings scope. The range
 * is made offset-aware with the caller's timezone offset. DataAccessApi fetches the events, and
 * each event becomes an activity in the calendar's group.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Server.Plugins.GoogleCalendar.DataAccess;
using ManicTime.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace ManicTime.Server.Plugins.GoogleCalendar;

/// <summary>The events of the timeline owner's calendar as the timeline's activities, in one group.</summary>
public class ActivityReader : IExternalSourceActivityReader
{
    private const string GroupColor = "4285F4";

    private readonly Lazy<DataAccessApi> _dataAccessApi;
    private readonly Lazy<GlobalAppSettings> _globalAppSettings;

    public ActivityReader(Lazy<DataAccessApi> dataAccessApi, Lazy<GlobalAppSettings> globalAppSettings)
    {
        _dataAccessApi = dataAccessApi;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, TimeSpan timezoneOffset, CancellationToken cancellationToken)
    {
        // Falls back to "primary" when the owner saved no calendar id, so a user who never chose a
        // calendar still reads the main one.
        var calendarId = _globalAppSettings.Value.GetSnapshot(GoogleCalendarSettings.UserScope(timeline.OwnerId)).GetCalendarId();
        // The Kind is reset to Unspecified because the DateTimeOffset constructor throws when a
        // Utc or Local value disagrees with the offset. The wall-clock value is kept as is, so
        // 09:00 with +02:00 becomes 07:00 UTC.
        var events = await _dataAccessApi.Value.GetEventsAsync(timeline.OwnerId, calendarId,
            new DateTimeOffset(DateTime.SpecifyKind(fromTime, DateTimeKind.Unspecified), timezoneOffset),
            new DateTimeOffset(DateTime.SpecifyKind(toTime, DateTimeKind.Unspecified), timezoneOffset), cancellationToken).ConfigureAwait(false);

        var result = new ExternalSourceActivityReaderResult();
        // The group is added even when no events come back.
        result.Groups[calendarId] = new ExternalSourceGroup { GroupId = calendarId, Name = calendarId, Color = GroupColor };
        foreach (var calendarEvent in events)
        {
            // Activities are keyed by event id, so a repeated id keeps only the last event. Both
            // times are shifted to the caller's offset.
            result.Activities[calendarEvent.Id] = new ExternalSourceActivity
            {
                GroupId = calendarId,
                Name = calendarEvent.Summary,
                Description = calendarEvent.Description,
                StartTime = calendarEvent.Start.ToDateTimeOffset(timezoneOffset),
                EndTime = calendarEvent.End.ToDateTimeOffset(timezoneOffset)
            };
        }

        return result;
    }
}
