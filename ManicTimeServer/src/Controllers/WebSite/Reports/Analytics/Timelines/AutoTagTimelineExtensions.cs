/*
 * Reads auto-tag settings stored as timeline properties and chooses the timelines an auto-tag rule
 * applies to. MatchTimelineRule matches by schema name for local rules, by exact key for global
 * keys, and otherwise through a plugin key map with a schema-name fallback.
 * MatchTimelineRuleFirstOrDefault narrows those matches to one timeline by ranking their
 * environments against the current device and the configured environment display order.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Timelines;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AutoTags;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines
{
    public static class AutoTagTimelineExtensions
    {
        public static AutoTagSettings GetAutoTagSettings(this Timeline timeline)
        {
            if (timeline == null)
            {
                return null;
            }

            // A missing property gives null instead of being parsed.
            var value = timeline.Properties.GetValueOrDefault("AutoTagsSettings");

            if (value == null)
            {
                return null;
            }

            return AutoTagSettingsHelper.CreateAutoTagSettingsFromProperty(value);
        }

        public static AutoTagPrivateSettings GetAutoTagPrivateSettings(this Timeline timeline)
        {
            if (timeline == null)
            {
                return null;
            }

            var value = timeline.Properties.GetValueOrDefault("AutoTagsPrivateSettings");

            if (value == null)
            {
                return null;
            }

            return AutoTagSettingsHelper.CreateAutoTagPrivateSettingsFromProperty(value);
        }


        public static Timeline MatchTimelineRuleFirstOrDefault(
            this Timeline[] timelines,
            AutoTagRuleTimeline timeline,
            Dictionary<string, string> pluginTimelineKeyMap,
            IGlobalAppSettingsSnapshot snapshot)
        {
            var deviceInfo = snapshot.GetEnvironment();
            var environmentSettings = snapshot
                .GetEnvironmentDisplay()
                ?.Environments;
            // Maps each environment ID to its position in the display list and its visibility;
            // ToDictionary throws if the list repeats an ID.
            Dictionary<string, (int sort, string visibility)> environmentSettingsById = null;
            if (environmentSettings != null)
            {
                environmentSettingsById = environmentSettings
                    .Select((a, c) => (environment: a, sort: c))
                    .ToDictionary(
                        a => a.environment.EnvironmentId,
                        a => (a.sort, a.environment.Visibility));
            }
            // The match with the lowest environment rank is returned.
            return timelines
                .MatchTimelineRule(timeline, pluginTimelineKeyMap)
                .MinBy(a => GetEnvironmentRank(a.EnvironmentId));


            // Ranks: the current device's environment is 1, no environment is 2, a listed
            // environment is 3 plus its list position, and anything else comes last; e.g. the
            // third listed environment, at index 2, ranks 5.
            int GetEnvironmentRank(string environmentId)
            {
                if (environmentId == deviceInfo.EnvironmentId)
                {
                    return 1;
                }

                if (environmentId == null)
                {
                    return 2;
                }

                if (environmentSettingsById != null
                    && environmentSettingsById.TryGetValue(environmentId, out var environment))
                {
                    return 3 + environment.sort;
                }

                return int.MaxValue;
            }
        }

        public static Timeline[] MatchTimelineRule(
            this Timeline[] timelines,
            AutoTagRuleTimeline timeline,
            Dictionary<string, string> pluginTimelineKeyMap)
        {
            if (timeline == null)
            {
                return Array.Empty<Timeline>();
            }

            if (timeline.IsLocal)
            {
                return timelines
                    .Where(a => a.Schema.Type.Name == timeline.SchemaName)
                    .ToArray();
            }

            if (timeline.IsTimelineKeyGlobal)
            {
                return timelines
                    .Where(a => a.TimelineKey == timeline.TimelineKey)
                    .ToArray();
            }

            // A key absent from the map stands for itself.
            var mappedTimelineKey = pluginTimelineKeyMap.GetValueOrDefault(
                timeline.TimelineKey,
                timeline.TimelineKey);
            // A key mapped to "None" yields no timelines.
            if (mappedTimelineKey == "None")
            {
                return Array.Empty<Timeline>();
            }
            var timelinesToGetFrom = timelines
                .Where(a => a.TimelineKey == mappedTimelineKey)
                .ToArray();
            // When no timeline carries the mapped key, matching falls back to schema name as for
            // local rules.
            if (!timelinesToGetFrom.Any())
            {
                return timelines
                    .Where(a => a.Schema.Type.Name == timeline.SchemaName)
                    .ToArray();
            }

            return timelinesToGetFrom;
        }
    }
}
