/*
 * Builds tag activities from activities on other timelines by user-defined rules. Each rule has a
 * tag combination, a query and the timeline it reads. A caller-supplied resolver turns that
 * timeline, together with the user's private key map, into a concrete timeline key or null.
 * AutoTagService checks each rule's query against the text of the source activities on that
 * timeline and emits one tag activity per match, sharing one group list per distinct tag text. The
 * helpers build source activities from report activities and list the timelines the rules read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Shared.AutoTags;

/// <summary>The rules of an auto-tag timeline (its property "AutoTagsSettings").</summary>
public class AutoTagSettings
{
    /// <summary>
    /// A settings object created without rules has an empty array, not null.
    /// </summary>
    public AutoTagRule[] Rules { get; set; } = Array.Empty<AutoTagRule>();
}

/// <summary>Activities of the rule's timeline whose text matches Query get the tag combination Tag.</summary>
public class AutoTagRule
{
    public string Tag { get; set; }

    public string Query { get; set; }

    /// <summary>Hex colour without '#'.</summary>
    public string Color { get; set; }

    public AutoTagRuleTimeline Timeline { get; set; }
}

/// <summary>
/// The timeline a rule reads: a local one (by schema), one by a key valid on every device (global),
/// or a plug-in's timeline, by a key the user's private settings may map to another timeline or to "None".
/// </summary>
public class AutoTagRuleTimeline
{
    public bool IsLocal { get; set; }

    public bool IsTimelineKeyGlobal { get; set; }

    public string SchemaName { get; set; }

    public string TimelineKey { get; set; }
}

/// <summary>The user's own part of the settings (property "AutoTagsPrivateSettings"): rule timeline key → the user's timeline key.</summary>
public class AutoTagPrivateSettings
{
    public AutoTagPrivateSettings(Dictionary<string, string> timelineKeyMap)
    {
        // JSON deserialization passes TimelineKeyMap through this constructor; a missing or null
        // map becomes empty, so lookups need no null check.
        TimelineKeyMap = timelineKeyMap ?? new Dictionary<string, string>();
    }

    public Dictionary<string, string> TimelineKeyMap { get; }
}

public static class AutoTagSettingsHelper
{
    public static AutoTagSettings CreateAutoTagSettingsFromProperty(string value)
        => JsonConvert.DeserializeObject<AutoTagSettings>(value);

    public static AutoTagPrivateSettings CreateAutoTagPrivateSettingsFromProperty(string value)
        => JsonConvert.DeserializeObject<AutoTagPrivateSettings>(value);
}

/// <summary>An activity a rule can match: its name and group name as text.</summary>
public class AutoTagSourceActivity
{
    public string TimelineKey { get; set; }

    public string Text { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }

    public bool? IsActive { get; set; }
}

public static class AutoTagFactory
{
    public class AutoTagServiceOptions
    {
        public AutoTagServiceOptions(bool tagInactiveActivities)
        {
            TagInactiveActivities = tagInactiveActivities;
        }

        public bool TagInactiveActivities { get; }
    }

    public class ClientAutoTagSettings
    {
        public ClientAutoTagSettings(AutoTagSettings settings, AutoTagPrivateSettings privateSettings, AutoTagServiceOptions options)
        {
            // Null settings or private settings become no rules and an empty key map; options is
            // stored as given.
            Rules = settings?.Rules ?? Array.Empty<AutoTagRule>();
            PrivateSettings = privateSettings ?? new AutoTagPrivateSettings(null);
            Options = options;
        }

        public AutoTagRule[] Rules { get; }

        public AutoTagPrivateSettings PrivateSettings { get; }

        public AutoTagServiceOptions Options { get; }
    }

    public class AutoTagService
    {
        private readonly ClientAutoTagSettings _settings;
        private readonly IQueryEvaluationService _queryEvaluationService;
        private readonly Func<AutoTagRuleTimeline, Dictionary<string, string>, string> _timelineKeyResolver;

        public AutoTagService(ClientAutoTagSettings settings, IQueryEvaluationService queryEvaluationService, Func<AutoTagRuleTimeline, Dictionary<string, string>, string> timelineKeyResolver)
        {
            _settings = settings;
            _queryEvaluationService = queryEvaluationService;
            _timelineKeyResolver = timelineKeyResolver;
        }

        /// <summary>A tag activity for each source activity a rule matches, with the rule's tag combination as its group list.</summary>
        public T[] GetActivities<T>(AutoTagSourceActivity[] sourceActivities, string tagTimelineKey) where T : ActivityReportActivity, new()
        {
            var groupLists = new Dictionary<string, ReportGroupList>();
            var result = new List<T>();
            foreach (var rule in _settings.Rules)
            {
                // The resolver alone decides which timeline a rule reads; a null key skips the
                // rule.
                var timelineKey = _timelineKeyResolver(rule.Timeline, _settings.PrivateSettings.TimelineKeyMap);
                if (timelineKey == null)
                {
                    continue;
                }

                // The group list is fetched before matching, so group list ids follow rule order
                // whether or not a rule matches anything.
                var groupList = GetGroupList(groupLists, rule, tagTimelineKey);
                // A source activity matches only on an exact timeline key. IsActive false excludes
                // it unless TagInactiveActivities is set, and a null IsActive counts as active.
                // Each match keeps the source's times, moves to the tag timeline, and is marked
                // active.
                result.AddRange(sourceActivities
                    .Where(a => a.TimelineKey == timelineKey
                                && (_settings.Options.TagInactiveActivities || a.IsActive != false)
                                && _queryEvaluationService.IsMatch(rule.Query, a.Text))
                    .Select(a => new T
                    {
                        TimelineKey = tagTimelineKey,
                        Name = rule.Tag,
                        GroupListId = groupList.GroupListId,
                        GroupList = groupList,
                        StartTime = a.StartTime,
                        EndTime = a.EndTime,
                        IsActive = true
                    }));
            }

            // The results of all rules are merged and sorted by start. An activity matched by two
            // rules appears twice, and the stable sort keeps rule order for equal starts.
            return result.OrderBy(a => a.StartTime).ToArray();
        }

        private static ReportGroupList GetGroupList(Dictionary<string, ReportGroupList> groupLists, AutoTagRule rule, string tagTimelineKey)
        {
            // Lists are keyed by the exact tag text, so rules with the same Tag share one list and
            // the colour of the first such rule. Ids count up from 1 in first-seen order, e.g.
            // tags "A", "B", "A" give ids 1, 2, 1.
            if (!groupLists.TryGetValue(rule.Tag, out var groupList))
            {
                groupList = new ReportGroupList
                {
                    GroupListId = groupLists.Count + 1,
                    Name = rule.Tag,
                    Color = rule.Color,
                    TimelineKey = tagTimelineKey,
                    Groups = TagUtil.SplitTags(rule.Tag).Select((tag, index) => new ReportGroup { GroupId = index + 1, Name = tag, TimelineKey = tagTimelineKey }).ToArray()
                };
                groupList.GroupIds = groupList.Groups.Select(g => g.GroupId).ToArray();
                groupLists.Add(rule.Tag, groupList);
            }

            return groupList;
        }
    }

    public static class Helpers
    {
        /// <summary>
        /// The resolved keys are kept only if non-null and in timelineKeys; duplicates are dropped
        /// in first-rule order.
        /// </summary>
        public static class ClientAutoTagSettingsDependenciesHelper
        {
            /// <summary>The timelines (of timelineKeys) the rules read; never the tag timeline the rules write to.</summary>
            public static string[] GetTimelinesItDependsOn(ClientAutoTagSettings settings, string[] timelineKeys, string tagTimelineKey,
                Func<AutoTagRuleTimeline, Dictionary<string, string>, string> timelineKeyResolver)
                => settings.Rules
                    .Select(r => timelineKeyResolver(r.Timeline, settings.PrivateSettings.TimelineKeyMap))
                    .Where(k => k != null && k != tagTimelineKey && timelineKeys.Contains(k))
                    .Distinct()
                    .ToArray();
        }

        public static class AutoTagActivityHelper
        {
            /// <summary>
            /// The dictionary keys are ignored; each activity's own TimelineKey is used. Text joins
            /// name and group name with a newline and skips nulls, so name "Editor" in group "Docs"
            /// gives "Editor\nDocs", and an activity with no group gives just "Editor".
            /// </summary>
            public static AutoTagSourceActivity[] CreateAutoTagSourceActivities(Dictionary<string, ActivityReportActivity[]> activitiesByTimelineKey)
                => activitiesByTimelineKey.Values
                    .SelectMany(a => a)
                    .Select(a => new AutoTagSourceActivity
                    {
                        TimelineKey = a.TimelineKey,
                        Text = string.Join("\n", new[] { a.Name, a.Group?.Name }.Where(t => t != null)),
                        StartTime = a.StartTime,
                        EndTime = a.EndTime,
                        IsActive = a.IsActive
                    })
                    .ToArray();
        }
    }
}
