/*
 * Covers automatic tags. The first test builds a user with an Applications timeline on pc1, a Tags
 * timeline and an AutoTags timeline whose single rule tags activities matching "visual studio" as
 * Project A. It then reads the AutoTags timeline over HTTP. The second test calls
 * MatchTimelineRule and QueryEvaluationService directly, checking how a rule finds its source
 * timeline and how a query matches text.
 */
using ManicTimeServer.Tests.Users;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.AutoTags;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Timelines;
using Xunit;

namespace ManicTimeServer.Tests.Timelines;

public class AutoTagTests
{
    /// <summary>
    /// IsLocal with a SchemaName picks the user's own timeline of that schema as the rule's source.
    /// </summary>
    private const string Rules = """{"Rules":[{"Tag":"Project A","Query":"visual studio","Timeline":{"IsLocal":true,"SchemaName":"ManicTime/Applications"}}]}""";

    [Fact]
    public async Task AutoTagTimelineTagsMatchingActivitiesOfItsRuleTimeline()
    {
        using var server = new TestServerFactory();
        var ann = await server.CreateUserAsync("ann", "pw");
        var apps = await server.AddTimelineAsync(ann.UserId, "ManicTime/Applications", "pc1");
        var studio = await server.AddGroupAsync(apps, "Visual Studio");
        await server.AddActivityAsync(apps, "Program.cs", "09:00", "10:00", studio);
        await server.AddActivityAsync(apps, "Inbox", "10:00", "11:00", await server.AddGroupAsync(apps, "Outlook"));
        await server.AddActivityAsync(apps, "Notes.cs", "13:00", "14:00", studio);
        await server.AddTimelineAsync(ann.UserId, "ManicTime/Tags");
        var autoTags = await server.AddTimelineAsync(ann.UserId, "ManicTime/AutoTags", properties: new() { ["AutoTagsSettings"] = Rules });

        var details = await server.CreateClient("ann", "pw").GetJsonAsync(
            $"ui-api/analytics/timelines/getActivities?timelineKey={autoTags.TimelineKey}&date={TimelineData.Day}&lastChange=&timezoneOffsetInSeconds=0");

        // Only the two Visual Studio activities match. The Outlook one between them gets no tag.
        Assert.Equal(new[] { "Project A 09:00-10:00", "Project A 13:00-14:00" },
            details["activities"]!.Select(a => $"{a["name"]} {a["startTime"]:HH:mm}-{a["endTime"]:HH:mm}"));
        Assert.Equal("Project A", (string)details["groups"]![0]!["displayName"]);
        // Both tagged activities share the single generated Project A group.
        Assert.Equal((string)details["groups"]![0]!["groupId"], (string)details["activities"]![1]!["groupId"]);
    }

    [Fact]
    public void RulesResolveTheirTimelineLocallyByGlobalKeyOrThroughTheKeyMap()
    {
        var local = new Timeline { TimelineKey = "apps", Schema = TimelineSchema.Create("ManicTime/Applications") };
        var plugin = new Timeline { TimelineKey = "calendar", Schema = TimelineSchema.Create("Plugin/Calendar") };
        var timelines = new[] { local, plugin };
        var map = new Dictionary<string, string> { ["shared-calendar"] = "calendar", ["other"] = "None" };

        // A local rule matches by schema, and a global key matches the timeline key directly.
        Assert.Same(local, timelines.MatchTimelineRule(new AutoTagRuleTimeline { IsLocal = true, SchemaName = "ManicTime/Applications" }, map).Single());
        Assert.Same(plugin, timelines.MatchTimelineRule(new AutoTagRuleTimeline { IsTimelineKeyGlobal = true, TimelineKey = "calendar" }, map).Single());
        // A non-global key is translated through the map, here from shared-calendar to calendar,
        // whatever SchemaName says.
        Assert.Same(plugin, timelines.MatchTimelineRule(new AutoTagRuleTimeline { TimelineKey = "shared-calendar", SchemaName = "x" }, map).Single());
        // A key mapped to "None" finds nothing, even though a timeline with the named schema
        // exists.
        Assert.Empty(timelines.MatchTimelineRule(new AutoTagRuleTimeline { TimelineKey = "other", SchemaName = "Plugin/Calendar" }, map));
        // Matching ignores case and finds the words across lines of the text. A query with a word
        // missing from the text, such as "code", does not match.
        Assert.True(new QueryEvaluationService().IsMatch("visual STUDIO", "Program.cs\nVisual Studio"));
        Assert.False(new QueryEvaluationService().IsMatch("studio code", "Visual Studio"));
    }
}
