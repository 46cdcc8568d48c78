/*
 * Reads a user's Google Calendar events over a time range through the Calendar v3 REST API.
 * GetEventsAsync gets an access token and base URL from ServerAuthenticationService. It then pages
 * through the events endpoint with a bearer header until Google returns no next-page token. The
 * JSON maps onto CalendarEventList, CalendarEvent and CalendarEventTime, and ToDateTimeOffset
 * turns a timed or all-day start or end into a DateTimeOffset.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Http;
using ManicTime.Server.Plugins.GoogleCalendar.Authentication;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;

namespace ManicTime.Server.Plugins.GoogleCalendar.DataAccess;

public record CalendarEventList(CalendarEvent[] Items, string NextPageToken);

public record CalendarEvent(string Id, string Summary, string Description, CalendarEventTime Start, CalendarEventTime End);

/// <summary>DateTime for timed events, Date (yyyy-MM-dd) for all-day ones.</summary>
public record CalendarEventTime(DateTimeOffset? DateTime, string Date)
{
    /// <summary>
    /// A timed value is shifted to the offset, so 10:00+00:00 with +02:00 gives 12:00+02:00. An
    /// all-day Date is parsed as midnight at the given offset.
    /// </summary>
    public DateTimeOffset ToDateTimeOffset(TimeSpan offset)
        => (DateTime ?? new DateTimeOffset(System.DateTime.Parse(Date), offset)).ToOffset(offset);
}

/// <summary>Google Calendar v3: the events of a user's calendar.</summary>
public class DataAccessApi
{
    /// <summary>
    /// Shared fallback when no Google client factory is injected.
    /// </summary>
    private static readonly HttpClient DefaultHttpClient = new();

    private readonly ServerAuthenticationService _serverAuthenticationService;
    private readonly Google.Apis.Http.IHttpClientFactory _httpClientFactory;

    public DataAccessApi(ServerAuthenticationService serverAuthenticationService, Google.Apis.Http.IHttpClientFactory httpClientFactory)
    {
        _serverAuthenticationService = serverAuthenticationService;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>The events between from and to; none when the user is not connected.</summary>
    public async Task<List<CalendarEvent>> GetEventsAsync(int userId, string calendarId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        var events = new List<CalendarEvent>();
        var access = await _serverAuthenticationService.GetUserAccessAsync(userId, cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return events;
        }

        // A factory-made client is disposed when the call ends; when there is no factory the using
        // gets null and the shared client is used.
        using var createdHttpClient = _httpClientFactory?.CreateHttpClient(new CreateHttpClientArgs());
        var httpClient = createdHttpClient ?? DefaultHttpClient;
        string pageToken = null;
        do
        {
            // singleEvents expands recurring events into separate instances, which Google requires
            // before it orders by startTime. The calendar id is escaped because it becomes a path
            // segment.
            var url = QueryHelpers.AddQueryString(new Uri(access.ApiBaseUrl, $"calendar/v3/calendars/{Uri.EscapeDataString(calendarId)}/events").ToString(),
                new Dictionary<string, string>
                {
                    ["timeMin"] = from.ToString("o"),
                    ["timeMax"] = to.ToString("o"),
                    ["singleEvents"] = "true",
                    ["orderBy"] = "startTime",
                    ["pageToken"] = pageToken
                });
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access.AccessToken);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A failed page throws HttpRequestException, and the pages already read are dropped.
            response.EnsureSuccessStatusCode();
            var page = JsonConvert.DeserializeObject<CalendarEventList>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A page without items adds nothing; the loop ends once NextPageToken is null.
            events.AddRange(page.Items ?? Array.Empty<CalendarEvent>());
            pageToken = page.NextPageToken;
        }
        while (pageToken != null);

        return events;
    }
}
