/*
 * Drives the timeline analytics endpoints over HTTP as different users. Each test builds its own
 * TestServerFactory, so every test starts on an empty data folder. SetUpAsync must run first: it
 * creates an administrator boss, the users ann and bob, and ann's Applications timeline on pc1.
 * Data is written through the TimelineData helpers, then read back as JSON and checked by name,
 * time, row, group and status code.
 */
using System.Net;
using System.Text;
using ManicTimeServer.Tests.Users;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests.Timelines;

public class TimelinesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test and calls Dispose afterwards, so
    /// this server and folder belong to one test only.
    /// </summary>
    private readonly TestServerFactory _server = new();
    /// <summary>
    /// Null until SetUpAsync has run.
    /// </summary>
    private ServerUser _ann, _bob;
    private Timeline _annApps;

    public void Dispose() => _server.Dispose();

    private async Task SetUpAsync()
    {
        await _server.CreateUserAsync("boss", "pw", administrator: true);
        _ann = await _server.CreateUserAsync("ann", "pw");
        _bob = await _server.CreateUserAsync("bob", "pw");
        _annApps = await _server.AddTimelineAsync(_ann.UserId, "ManicTime/Applications", "pc1");
    }

    /// <summary>
    /// With an empty lastChange the current day is returned. With a change id, the request waits
    /// for a later change, as the delete test shows.
    /// </summary>
    private static string Url(string action, Timeline timeline, string lastChange = "")
        => $"ui-api/analytics/timelines/{action}?timelineKey={timeline.TimelineKey}&date={TimelineData.Day}&lastChange={lastChange}&timezoneOffsetInSeconds=0";

    /// <summary>
    /// Formats each activity as "name HH:mm-HH:mm" for comparison.
    /// </summary>
    private static string[] Names(JToken details) => details["activities"]!.Select(a => $"{a["name"]} {a["startTime"]:HH:mm}-{a["endTime"]:HH:mm}").ToArray();

    [Fact]
    public async Task GetTimelinesListsUsersWithTheirTimelinesForTheDay()
    {
        await SetUpAsync();
        var bobApps = await _server.AddTimelineAsync(_bob.UserId, "ManicTime/Applications", "pc2");
        var carol = await _server.CreateUserAsync("carol", "pw");
        // Carol is archived before her timeline is added, and she does not appear in the list.
        // Boss has no Applications timeline and is not listed either.
        await _server.Services.GetRequiredService<IUserDatabase>().SaveAsync(carol with { Archived = true }, default);
        await _server.AddTimelineAsync(carol.UserId, "ManicTime/Applications", "pc3");

        var result = await _server.CreateClient("boss", "pw").GetJsonAsync($"ui-api/analytics/timelines/getTimelines?timelineTypes=ManicTime/Applications&date={TimelineData.Day}");

        Assert.Equal(new[] { "ann", "bob" }, result["users"]!.Select(u => (string)u["displayName"]));
        Assert.Equal(bobApps.TimelineKey, (string)result["users"]![1]!["environments"]![0]!["timelines"]![0]!["timelineKey"]);
        // The device name comes from TimelineData, "PC " plus the environment id.
        Assert.Equal("PC pc2", (string)result["users"]![1]!["environments"]![0]!["deviceName"]);
    }

    [Fact]
    public async Task GetActivitiesReturnsTheDayWithGroupsRowsAndTrimmedInactiveEdges()
    {
        await SetUpAsync();
        var studio = await _server.AddGroupAsync(_annApps, "Visual Studio");
        await _server.AddActivityAsync(_annApps, "Away", "00:00", "09:00", isActive: false);
        await _server.AddActivityAsync(_annApps, "Program.cs", "09:00", "10:00", studio);
        await _server.AddActivityAsync(_annApps, "Mail", "09:30", "11:00", await _server.AddGroupAsync(_annApps, "Outlook"));
        await _server.AddActivityAsync(_annApps, "Away", "11:00", "11:30", isActive: false);
        await _server.AddActivityAsync(_annApps, "Notes.cs", "11:30", "12:00", studio);
        // The inactive "Away" at the start and end of the day are trimmed. The one between two
        // active activities is kept.
        await _server.AddActivityAsync(_annApps, "Away", "12:00", "23:00", isActive: false);

        var details = await _server.CreateClient("ann", "pw").GetJsonAsync(Url("getActivities", _annApps));

        Assert.Equal(new[] { "Program.cs 09:00-10:00", "Mail 09:30-11:00", "Away 11:00-11:30", "Notes.cs 11:30-12:00" }, Names(details));
        // Mail overlaps Program.cs from 09:30 to 10:00, so it is placed on row 1. All the others
        // fit on row 0.
        Assert.Equal(new[] { 0, 1, 0, 0 }, details["activities"]!.Select(a => (int)a["row"]!));
        Assert.Contains(details["groups"]!, g => (string)g["displayName"] == "Outlook" && (string)g["color"] == "#ff0000");
        // Group ids come back as strings.
        Assert.Equal(studio.ToString(), (string)details["activities"]![0]!["groupId"]);
    }

    [Fact]
    public async Task GetActivitiesAnswersUnknownTimelinesAndOtherUsersTimelines()
    {
        await SetUpAsync();
        var unknown = new Timeline { TimelineKey = "none" };

        // An unknown key answers 404. Bob may not see ann's timeline and gets 403, while the
        // administrator boss gets 200.
        Assert.Equal(HttpStatusCode.NotFound, (await _server.CreateClient("ann", "pw").GetAsync(Url("getActivities", unknown))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.CreateClient("bob", "pw").GetAsync(Url("getActivities", _annApps))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _server.CreateClient("boss", "pw").GetAsync(Url("getActivities", _annApps))).StatusCode);
        // The log holds an error naming the timeline key, owner, device and schema.
        Assert.Contains(_server.Logs, l => l.Contains("Error on timeline " + _annApps.TimelineKey + ", ann, pc1, ManicTime/Applications"));
    }

    [Fact]
    public async Task GetTimelinesForEnvironmentAnswersTheOwnerAndViewers()
    {
        await SetUpAsync();
        const string url = "ui-api/analytics/timelines/getTimelinesForEnvironment?environmentId=pc1";

        var result = await _server.CreateClient("ann", "pw").GetJsonAsync(url);

        Assert.Equal(_annApps.TimelineKey, (string)result["environments"]![0]!["timelines"]![0]!["timelineKey"]);
        // Bob neither owns nor views pc1, and he gets 204 with no content instead of an error.
        Assert.Equal(HttpStatusCode.NoContent, (await _server.CreateClient("bob", "pw").GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _server.CreateClient("boss", "pw").GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task RenamedAndDeletedTagsShowInTagEditorAndActivities()
    {
        await SetUpAsync();
        var tags = await _server.AddTimelineAsync(_ann.UserId, "ManicTime/Tags");
        var projectA = await _server.AddGroupAsync(tags, "Project A");
        var billable = await _server.AddGroupAsync(tags, "billable");
        var meeting = await _server.AddGroupAsync(tags, "Meeting");
        // Each tag activity points at a group list. Its name joins the tag names, as in "Project
        // A, billable".
        await _server.AddActivityAsync(tags, "Project A, billable", "09:00", "10:00", groupListId: await _server.AddGroupListAsync(tags, "Project A, billable", projectA, billable));
        await _server.AddActivityAsync(tags, "Meeting", "11:00", "12:00", groupListId: await _server.AddGroupListAsync(tags, "Meeting", meeting));
        var client = _server.CreateClient("ann", "pw");

        (await client.PostAsync($"ui-api/analytics/timelines/renameTag?groupId={projectA}&newName=Project B&userId=0", null)).EnsureSuccessStatusCode();
        (await client.PostAsync($"ui-api/analytics/timelines/deleteTag?groupId={meeting}&userId=0", null)).EnsureSuccessStatusCode();

        // After the rename, the combination name follows as "Project B, billable". Deleting
        // Meeting removes its tag, its combination and its activity.
        var editor = await client.GetJsonAsync("ui-api/analytics/timelines/tagEditorTags?userId=0");
        Assert.Equal(new[] { "Project B", "billable" }, editor["tags"]!.Select(t => (string)t["name"]));
        Assert.Equal(new[] { "Project B, billable" }, editor["tagCombinations"]!.Select(t => (string)t["name"]));
        var details = await client.GetJsonAsync(Url("getActivities", tags));
        Assert.Equal(new[] { "Project B 09:00-10:00" }, Names(details));
        // The first group in the answer is flagged billable.
        Assert.True((bool)details["groups"]![0]!["isBillable"]!);
        // Bob cannot delete ann's tag, even when he names ann's userId.
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.CreateClient("bob", "pw").PostAsync($"ui-api/analytics/timelines/deleteTag?groupId={billable}&userId={_ann.UserId}", null)).StatusCode);
    }

    [Fact]
    public async Task DeleteForTimelineCutsActivitiesAndWakesWaitingReaders()
    {
        await SetUpAsync();
        await _server.AddActivityAsync(_annApps, "Program.cs", "09:00", "12:00");
        // The current change id of ann's timeline is taken before the delete.
        var lastChange = (await _server.Reports().EntityReportDatabase.GetReportAsync(_annApps.PublishKey, default)).ChangeId.Format();
        var client = _server.CreateClient("ann", "pw");
        // Not awaited yet: this request with the current change id stays pending until the delete
        // below changes the timeline.
        var waiting = client.GetJsonAsync(Url("getActivities", _annApps, lastChange));
        // Selection times are sent as Unix milliseconds, see JsTime.
        var body = new JObject
        {
            ["timelineKeys"] = new JArray(_annApps.TimelineKey),
            ["selections"] = new JArray(new JObject { ["start"] = JsTime("10:00"), ["end"] = JsTime("11:00") })
        }.ToString();

        var response = await client.PostAsync("ui-api/analytics/timelines/deleteForTimeline", new StringContent(body, Encoding.UTF8, "application/json"));

        // One change is returned, and its id differs from the one taken before.
        var change = JArray.Parse(await response.Content.ReadAsStringAsync()).Single();
        Assert.NotEqual(lastChange, (string)change["lastChangeId"]);
        // Deleting 10:00-11:00 splits the 09:00-12:00 activity in two, and the waiting request
        // answers with both parts.
        Assert.Equal(new[] { "Program.cs 09:00-10:00", "Program.cs 11:00-12:00" }, Names(await waiting));
        var other = await _server.CreateClient("bob", "pw").PostAsync("ui-api/analytics/timelines/deleteForTimeline", new StringContent(body, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);
    }

    [Fact]
    public async Task GetActivitiesOfAnExternalTimelineComeFromItsSourceReader()
    {
        await SetUpAsync();
        var calendar = await _server.AddTimelineAsync(_ann.UserId, "ManicTime/Calendar");
        // The stored timeline gets Source "Calendar", so its activities are read from the source
        // reader registered under that name instead of the report store.
        await _server.Services.GetRequiredService<JsonStore<Timeline>>().UpdateAsync(d => d.Items.Single(t => t.TimelineKey == calendar.TimelineKey).Source = new TimelineSource { Name = "Calendar" });
        // Registered after the server was built; the lookup happens at request time.
        _server.Services.GetRequiredService<TimelineSourceRegistry>().RegisterExternalSourceActivityReader("Calendar", new CalendarReader());

        var details = await _server.CreateClient("ann", "pw").GetJsonAsync(Url("getActivities", calendar));

        // The reader's activity runs from 23:00 to 01:00 the next day, and the answer cuts it at
        // midnight. The color gains a '#'.
        Assert.Equal(new[] { "Standup 23:00-00:00" }, Names(details));
        Assert.Equal("#00ff00", (string)details["groups"]![0]!["color"]);
    }

    /// <summary>
    /// Ignores its arguments and returns one group and one activity that crosses midnight.
    /// </summary>
    private class CalendarReader : IExternalSourceActivityReader
    {
        public Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, TimeSpan timezoneOffset, CancellationToken cancellationToken)
            => Task.FromResult(new ExternalSourceActivityReaderResult
            {
                Groups = { ["work"] = new ExternalSourceGroup { GroupId = "work", Name = "Work", Color = "00ff00" } },
                Activities = { ["1"] = new ExternalSourceActivity { GroupId = "work", Description = "Standup", StartTime = TimelineData.Time("23:00"), EndTime = TimelineData.Time("23:00").AddHours(2) } }
            });
    }

    /// <summary>
    /// Milliseconds since 1970-01-01 for a clock time on Day. The offset is zero, so DateTime is
    /// already UTC. For example, "10:00" gives 1709287200000.
    /// </summary>
    private static long JsTime(string clockTime) => (long)(TimelineData.Time(clockTime).DateTime - new DateTime(1970, 1, 1)).TotalMilliseconds;
}
