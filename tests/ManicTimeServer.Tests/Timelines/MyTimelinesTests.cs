/*
 * Checks merging a device tag timeline into the user's server tag timeline, the one without an
 * environment, through the admin API. It also checks which timelines the list marks as mergeable,
 * that the merged device timeline disappears, and that a non-administrator is refused.
 */
using ManicTimeServer.Tests.Users;
using Xunit;

namespace ManicTimeServer.Tests.Timelines;

public class MyTimelinesTests
{
    [Fact]
    public async Task MergeMovesTagsIntoServerTagTimelineAndRemovesSource()
    {
        using var server = new TestServerFactory();
        await server.CreateUserAsync("admin", "pw", administrator: true);
        var user = await server.CreateUserAsync("ann", "pw");
        var serverTags = await server.AddTimelineAsync(user.UserId, "ManicTime/Tags");
        var deviceTags = await server.AddTimelineAsync(user.UserId, "ManicTime/Tags", "pc1");
        await server.AddActivityAsync(serverTags, "Old", "09:30", "11:00");
        var tag = await server.AddGroupAsync(deviceTags, "Project A");
        await server.AddActivityAsync(deviceTags, "Project A", "09:00", "10:00", groupListId: await server.AddGroupListAsync(deviceTags, "Project A", tag));
        var client = server.CreateClient("admin", "pw");

        var list = await client.GetJsonAsync("ui-api/admin/settings/myTimelines");
        // The device timeline on pc1 can be merged. The server timeline it merges into cannot.
        Assert.True(list.Single(t => (string)t["timelineKey"] == deviceTags.TimelineKey).Value<bool>("canMerge"));
        Assert.False(list.Single(t => (string)t["timelineKey"] == serverTags.TimelineKey).Value<bool>("canMerge"));
        Assert.Equal("ann", (string)list.First()["username"]);

        (await client.PostAsync("ui-api/admin/settings/myTimelines/merge?timelineKey=" + deviceTags.TimelineKey, null)).EnsureSuccessStatusCode();

        // The merged tag keeps 09:00-10:00, and the overlapping Old tag is cut to start at 10:00.
        Assert.Equal(new[] { "Project A 09:00-10:00", "Old 10:00-11:00" }, await server.ReadActivitiesAsync(serverTags));
        Assert.Empty(await server.ReadActivitiesAsync(deviceTags));
        Assert.DoesNotContain(await client.GetJsonAsync("ui-api/admin/settings/myTimelines"), t => (string)t["timelineKey"] == deviceTags.TimelineKey);
        // Ann is not an administrator, so the merge endpoint answers 403.
        Assert.Equal(403, (int)(await server.CreateClient("ann", "pw").PostAsync("ui-api/admin/settings/myTimelines/merge?timelineKey=" + serverTags.TimelineKey, null)).StatusCode);
    }
}
