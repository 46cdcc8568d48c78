/*
 * Helpers that write timelines, environments, groups, group lists and activities straight into the
 * JsonStore and ActivityReportDatabase resolved from the server's container, bypassing HTTP. Tests
 * then read the same data back through the API or IActivityReader. Every activity time is a clock
 * time on Day with a zero UTC offset.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Timelines;

namespace ManicTimeServer.Tests.Timelines;

/// <summary>Timelines, groups and activities written into the stores of the program's own container.</summary>
public static class TimelineData
{
    public const string Day = "2024-03-01";

    public static ActivityReportDatabase Reports(this WebApplicationFactory<Program> server) => server.Services.GetRequiredService<ActivityReportDatabase>();

    /// <summary>
    /// Each timeline gets a random key and a publish key of "p" plus that key. Without an
    /// environmentId it has no device entry.
    /// </summary>
    public static async Task<Timeline> AddTimelineAsync(this WebApplicationFactory<Program> server, int ownerId, string schema, string environmentId = null, Dictionary<string, string> properties = null)
    {
        var key = Guid.NewGuid().ToString("N");
        var timeline = new Timeline { TimelineKey = key, PublishKey = "p" + key, OwnerId = ownerId, EnvironmentId = environmentId, Schema = TimelineSchema.Create(schema), Properties = properties ?? new() };
        await server.Services.GetRequiredService<JsonStore<Timeline>>().UpdateAsync(d => d.Items.Add(timeline));
        if (environmentId != null)
            await server.Services.GetRequiredService<JsonStore<TimelineEnvironment>>().UpdateAsync(d =>
            {
                // An environment id already present is skipped, so two timelines on pc1 share the
                // first entry and its owner.
                if (!d.Items.Any(e => e.Environment.EnvironmentId == environmentId))
                    d.Items.Add(new TimelineEnvironment { OwnerId = ownerId, Environment = new DeviceEnvironment { EnvironmentId = environmentId, DeviceName = "PC " + environmentId } });
            });
        // Adds a change entry under the publish key. Tests later read its ChangeId through
        // GetReportAsync for lastChange.
        await server.Reports().EntityReportDatabase.AddChangeAsync(timeline.PublishKey, default);
        return timeline;
    }

    public static Task<int> AddGroupAsync(this WebApplicationFactory<Program> server, Timeline timeline, string name)
        => server.Reports().Groups.UpdateAsync(d =>
        {
            // The id comes from the store's NewId. The color has no '#', and the API answers it
            // with one, for example "#ff0000".
            var group = new ReportGroup { GroupId = d.NewId(), Name = name, Color = "ff0000", TimelineKey = timeline.TimelineKey };
            d.Items.Add(group);
            return group.GroupId;
        });

    public static Task<int> AddGroupListAsync(this WebApplicationFactory<Program> server, Timeline timeline, string name, params int[] groupIds)
        => server.Reports().GroupLists.UpdateAsync(d =>
        {
            var groupList = new ReportGroupList { GroupListId = d.NewId(), Name = name, TimelineKey = timeline.TimelineKey, GroupIds = groupIds };
            d.Items.Add(groupList);
            return groupList.GroupListId;
        });

    /// <summary>An activity of the day from one clock time ("09:00") to another.</summary>
    public static Task AddActivityAsync(this WebApplicationFactory<Program> server, Timeline timeline, string name, string start, string end, int? groupId = null, int? groupListId = null, bool? isActive = null)
        => server.Reports().Activities.UpdateAsync(d => d.Items.Add(new ActivityReportActivity
        {
            ActivityId = d.NewId(), TimelineKey = timeline.TimelineKey, TimelinePublishKey = timeline.PublishKey, Name = name,
            GroupId = groupId, GroupListId = groupListId, IsActive = isActive, StartTime = Time(start), EndTime = Time(end)
        }));

    /// <summary>
    /// "09:00" becomes 2024-03-01T09:00 at offset zero.
    /// </summary>
    public static DateTimeOffset Time(string clockTime) => new(DateTime.Parse(Day + "T" + clockTime), TimeSpan.Zero);

    /// <summary>
    /// Reads the whole time range of one timeline. Each line uses the group list name when there is
    /// one, else the activity name, for example "Old 10:00-11:00".
    /// </summary>
    public static async Task<string[]> ReadActivitiesAsync(this WebApplicationFactory<Program> server, Timeline timeline)
        => (await server.Services.GetRequiredService<IActivityReader>().GetAsync(new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, DateTime.MinValue, DateTime.MaxValue), default).ToArrayAsync())
            .Select(a => $"{a.GroupList?.Name ?? a.Name} {a.StartTime:HH:mm}-{a.EndTime:HH:mm}").ToArray();

    public static async Task<JToken> GetJsonAsync(this HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        // Throws on any non-success status, so callers expecting an error status use GetAsync
        // instead.
        response.EnsureSuccessStatusCode();
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }
}
