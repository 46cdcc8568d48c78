using Oblatix.ManicTime.Shared.Reporting;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs
{
    /// <summary>A change of a timeline, with the change id the timeline's report got from it.</summary>
    public class Change
    {
        public Change(string timelineKey, RandomSequence changeId)
        {
            TimelineKey = timelineKey;
            ChangeId = changeId;
        }

        public string TimelineKey { get; }

        public RandomSequence ChangeId { get; }
    }
}

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema
{
    public static class ChangeLogSchemas
    {
        public static TimelineSchema Tag { get; } = TimelineSchema.Create("ManicTime/Tags");

        public static TimelineSchema AutoTag { get; } = TimelineSchema.Create("ManicTime/AutoTags");
    }
}
