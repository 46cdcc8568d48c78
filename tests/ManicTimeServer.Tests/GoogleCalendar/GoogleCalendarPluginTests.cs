/*
 * Integration tests of the Google Calendar plug-in. The GoogleApis test app is started on a free
 * loopback port with client id cid and secret csecret, and the server's global settings point all
 * three Google base URLs at it. An administrator signs in with basic authentication, and two
 * events are added to the app's primary calendar: a timed one on 1 March 2024 and an all-day one
 * on the next day. Each test configures the plug-in, follows the OAuth redirects by hand and reads
 * the plug-in's timeline for 1 March through the analytics endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using ManicTimeServer.Tests.Users;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;
using Xunit;

namespace ManicTimeServer.Tests.GoogleCalendar;

/// <summary>The Google Calendar plug-in as the server loads it, against the Google stand-in on a free loopback port.</summary>
public class GoogleCalendarPluginTests : IAsyncLifetime
{
    private const string Source = "ManicTime.Server.GoogleCalendar";
    private readonly TestServerFactory _server = new();
    private WebApplication _google;
    private HttpClient _client;
    /// <summary>
    /// Redirects are not followed, so the test can read the Location of each step itself.
    /// </summary>
    private readonly HttpClient _browser = new(new HttpClientHandler { AllowAutoRedirect = false });

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port; the address actually used is read
        // from Urls after start.
        _google = GoogleApis.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--ClientId", "cid", "--ClientSecret", "csecret" });
        await _google.StartAsync();
        var google = _google.Urls.First();
        using (var updater = await _server.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            foreach (var key in new[] { "oauthBaseUrl", "tokenBaseUrl", "apiBaseUrl" })
                updater.Set("googlecalendar." + key, google);
            await updater.CommitAsync();
        }

        await _server.CreateUserAsync("ann", "pw", administrator: true);
        _client = _server.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).WithBasicCredentials("ann", "pw");
        await _browser.PostAsJsonAsync(google + "/calendar/v3/calendars/primary/events",
            new { summary = "Standup", start = new { dateTime = "2024-03-01T10:00:00+00:00" }, end = new { dateTime = "2024-03-01T10:30:00+00:00" } });
        await _browser.PostAsJsonAsync(google + "/calendar/v3/calendars/primary/events",
            new { summary = "Next day", start = new { date = "2024-03-02" }, end = new { date = "2024-03-03" } });
    }

    public async Task DisposeAsync()
    {
        await _google.DisposeAsync();
        _server.Dispose();
    }

    private async Task<HttpResponseMessage> ConfigureAndSignInAsync(string clientSecret = "csecret", bool test = false)
    {
        var form = new { ClientId = "cid", ClientSecret = clientSecret };
        // Configuration always uses the right secret; the clientSecret argument reaches only the
        // connection test request.
        Assert.Equal(HttpStatusCode.OK, (await _client.PostAsJsonAsync("ui-api/googlecalendar/configure", new { ClientId = "cid", ClientSecret = "csecret" })).StatusCode);
        var action = test
            ? JObject.Parse(await (await _client.PostAsJsonAsync("ui-api/googlecalendar/testconnection", form)).Content.ReadAsStringAsync())
            : JObject.Parse(await _client.GetStringAsync("ui-api/googlecalendar/getoauthuri"));
        // The browser client calls the sign-in URL directly, and the app redirects at once with a
        // code.
        var signIn = await _browser.GetAsync((string)action["url"]);
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        // Only the path and query of the callback are sent to the server, through the
        // authenticated test client.
        return await _client.GetAsync(signIn.Headers.Location!.PathAndQuery);
    }

    private async Task<string[]> ReadDayAsync()
    {
        // Single throws unless exactly one timeline has the plug-in as its source, so every read
        // also checks that the timeline exists.
        var timeline = (await _server.Services.GetRequiredService<ITimelineService>().GetTimelinesAsync(default)).Single(t => t.Source?.Name == Source);
        var details = JObject.Parse(await _client.GetStringAsync(
            $"ui-api/analytics/timelines/getActivities?timelineKey={timeline.TimelineKey}&date=2024-03-01&lastChange=&timezoneOffsetInSeconds=0"));
        // Each activity becomes its name and start time, such as "Standup 10:00"; the all-day
        // event on 2 March lies outside the day being read.
        return details["activities"]!.Select(a => $"{a["name"]} {a["startTime"]:HH:mm}").ToArray();
    }

    [Fact]
    public async Task SignInKeepsTokensSoTheCalendarIsReadUntilDisconnect()
    {
        var callback = await ConfigureAndSignInAsync();

        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
        Assert.Equal(new[] { "Standup 10:00" }, await ReadDayAsync());
        Assert.Contains("\"value\":true", await _client.GetStringAsync("ui-api/googlecalendar/settings"));

        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("ui-api/googlecalendar/disconnect")).StatusCode);
        // After disconnect the timeline still exists but gives no activities.
        Assert.Empty(await ReadDayAsync());
    }

    [Fact]
    public async Task ConnectionTestWithWrongSecretIsRefused()
    {
        Assert.Equal(HttpStatusCode.Redirect, (await ConfigureAndSignInAsync(test: true)).StatusCode);
        // The second run configures with the right secret but tests with the wrong one, and the
        // callback answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await ConfigureAndSignInAsync("wrong", test: true)).StatusCode);
        // Neither run leaves a plug-in timeline, so even a successful connection test creates
        // none.
        Assert.DoesNotContain(await _server.Services.GetRequiredService<ITimelineService>().GetTimelinesAsync(default), t => t.Source?.Name == Source);
    }

    [Fact]
    public async Task AnotherClientIdDisconnectsTheUsers()
    {
        await ConfigureAndSignInAsync();
        Assert.Contains("\"cid\"", await _client.GetStringAsync("ui-api/googlecalendar/configure"));

        // Switching to another client id disconnects the signed-in user, so the day reads empty.
        await _client.PostAsJsonAsync("ui-api/googlecalendar/editconfiguration", new { ClientId = "other", ClientSecret = "" });

        Assert.Empty(await ReadDayAsync());
    }

    [Fact]
    public async Task SettingsChooseTheCalendarAndRemoveDeletesEverything()
    {
        await ConfigureAndSignInAsync();
        // The GoogleApis app holds no events for the work calendar, so choosing it empties the
        // day.
        await _client.PostAsJsonAsync("ui-api/googlecalendar/settings", new { CalendarId = "work" });
        Assert.Empty(await ReadDayAsync());

        // After remove, the timeline is gone and asking for a sign-in URL is answered as a bad
        // request.
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("ui-api/googlecalendar/remove")).StatusCode);
        Assert.DoesNotContain(await _server.Services.GetRequiredService<ITimelineService>().GetTimelinesAsync(default), t => t.Source?.Name == Source);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("ui-api/googlecalendar/getoauthuri")).StatusCode);
    }
}
