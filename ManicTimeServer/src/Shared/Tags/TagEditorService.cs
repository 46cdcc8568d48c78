/*
 * Lists and edits the tags and tag combinations stored on a user's own tag timelines. Each edit
 * goes through EditAsync, which checks edit access and passes the user's tag timeline keys to the
 * edit. The finders use those keys to reject ids from other timelines, and a change is recorded
 * for each timeline afterwards. A combination's name is its tags' names joined, so renaming or
 * deleting a tag rewrites the combinations holding it. Deletions cascade to the activities that
 * pointed at what was removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Tags;

public record TagEditorTag(int GroupId, string Name, string Color);

public record TagEditorTagCombination(int GroupListId, string Name, int[] GroupIds);

/// <summary>The tags (groups) and tag combinations (group lists) of a user's tag timelines.</summary>
public record TagEditorModel(TagEditorTag[] Tags, TagEditorTagCombination[] TagCombinations);

/// <summary>Tag combinations are their tags' names joined with ", "; the tag "billable" marks a billable combination.</summary>
public static class TagUtil
{
    public const string Separator = ", ";
    public const string BillableTag = "billable";
    public const string DefaultColor = "808080";

    /// <summary>
    /// Splits on commas, trims and drops empty entries, so "Work, billable , ,Client" gives Work,
    /// billable and Client; null gives an empty array.
    /// </summary>
    public static string[] SplitTags(string name)
        => (name ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The combination's own colour, else the colour of its first tag that has one.</summary>
    public static string GetColor<T>(string color, IEnumerable<T> groups, Func<T, string> colorSelector, Func<T, bool> skipColorSelector)
        => !string.IsNullOrEmpty(color)
            ? color
            : (groups ?? Enumerable.Empty<T>()).Where(g => !skipColorSelector(g)).Select(colorSelector).FirstOrDefault(c => !string.IsNullOrEmpty(c)) ?? DefaultColor;

    /// <summary>
    /// Drops billable in any case, so "Work, Billable, Client" becomes "Work, Client".
    /// </summary>
    public static string GetTagCombinationDisplayName(this string name)
        => string.Join(Separator, SplitTags(name).Where(t => !t.Equals(BillableTag, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// True when any tag equals billable, ignoring case; a tag that only contains it, such as
    /// "nonbillable", does not count.
    /// </summary>
    public static bool IsBillable(this string name)
        => SplitTags(name).Any(t => t.Equals(BillableTag, StringComparison.OrdinalIgnoreCase));
}

public class TagEditorService
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly ActivityReportDatabase _activityReportDatabase;

    public TagEditorService(ITimelineService timelineService, TimelineServiceHelper timelineServiceHelper, ActivityReportDatabase activityReportDatabase)
    {
        _timelineService = timelineService;
        _timelineServiceHelper = timelineServiceHelper;
        _activityReportDatabase = activityReportDatabase;
    }

    public async Task<TagEditorModel> GetTagEditorTags(int userId, CancellationToken cancellationToken)
    {
        // Reading needs Read access, and only groups and combinations on the user's own tag
        // timelines are returned.
        var keys = (await GetTagTimelinesAsync(userId, false, cancellationToken).ConfigureAwait(false)).Select(t => t.TimelineKey).ToArray();
        var groups = await _activityReportDatabase.Groups.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var groupLists = await _activityReportDatabase.GroupLists.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return new TagEditorModel(
            groups.Where(g => keys.Contains(g.TimelineKey)).Select(g => new TagEditorTag(g.GroupId, g.Name, g.Color)).ToArray(),
            groupLists.Where(l => keys.Contains(l.TimelineKey)).Select(l => new TagEditorTagCombination(l.GroupListId, l.Name, l.GroupIds)).ToArray());
    }

    public Task RenameTag(int groupId, string newName, int userId, CancellationToken cancellationToken)
        => EditAsync(userId, async keys =>
        {
            // The tag is renamed and saved first, so UpdateGroupListsAsync reads the new name when
            // it rebuilds the combination names.
            await _activityReportDatabase.Groups.UpdateAsync(d => { FindGroup(d.Items, keys, groupId).Name = newName; }, cancellationToken).ConfigureAwait(false);
            await UpdateGroupListsAsync(groupId, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>Removes the tag from its combinations; combinations left without tags go with their activities.</summary>
    public Task DeleteTag(int groupId, int userId, CancellationToken cancellationToken)
        => EditAsync(userId, async keys =>
        {
            await _activityReportDatabase.Groups.UpdateAsync(d => { d.Items.Remove(FindGroup(d.Items, keys, groupId)); }, cancellationToken).ConfigureAwait(false);
            // The group is already removed, so UpdateGroupListsAsync drops its id from each
            // combination holding it: "A, B" without B becomes "A", while a combination of B alone
            // is emptied and removed.
            var emptied = await UpdateGroupListsAsync(groupId, cancellationToken).ConfigureAwait(false);
            await _activityReportDatabase.Activities.UpdateAsync(d =>
            {
                // Activities on a removed combination go, as do activities with no combination
                // whose own tag was the deleted one; activities on combinations that kept tags
                // stay.
                d.Items.RemoveAll(a => a.GroupListId is { } id ? emptied.Contains(id) : a.GroupId == groupId);
            }, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>Gives the combination the tags of the new name, adding tags the timeline does not have yet.</summary>
    public Task RenameTagCombination(int groupListId, string newName, int userId, CancellationToken cancellationToken)
        => EditAsync(userId, async keys =>
        {
            // The combination is looked up outside the lock only to learn its timeline, on which
            // any new tags are created.
            var timelineKey = FindGroupList(await _activityReportDatabase.GroupLists.GetAllAsync(cancellationToken).ConfigureAwait(false), keys, groupListId).TimelineKey;
            // Each name in the new text maps to a tag on that timeline by exact name, and a
            // missing one is created with a new id and no colour.
            var groupIds = await _activityReportDatabase.Groups.UpdateAsync(d => TagUtil.SplitTags(newName).Select(name =>
            {
                var group = d.Items.FirstOrDefault(g => g.TimelineKey == timelineKey && g.Name == name);
                if (group == null)
                {
                    group = new ReportGroup { GroupId = d.NewId(), Name = name, TimelineKey = timelineKey };
                    d.Items.Add(group);
                }

                return group.GroupId;
            }).ToArray(), cancellationToken).ConfigureAwait(false);
            await _activityReportDatabase.GroupLists.UpdateAsync(d =>
            {
                // Found again under the lock; the name is stored as given, not rebuilt from the
                // tags.
                var groupList = FindGroupList(d.Items, keys, groupListId);
                groupList.Name = newName;
                groupList.GroupIds = groupIds;
            }, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    public Task DeleteTagCombination(int groupListId, int userId, CancellationToken cancellationToken)
        => EditAsync(userId, async keys =>
        {
            await _activityReportDatabase.GroupLists.UpdateAsync(d => { d.Items.Remove(FindGroupList(d.Items, keys, groupListId)); }, cancellationToken).ConfigureAwait(false);
            await _activityReportDatabase.Activities.UpdateAsync(d => { d.Items.RemoveAll(a => a.GroupListId == groupListId); }, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    private async Task<Timeline[]> GetTagTimelinesAsync(int userId, bool edit, CancellationToken cancellationToken)
    {
        // Only timelines the user owns whose schema type has the tag schema's type name count.
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.OwnerId == userId && t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
            .ToArray();
        // Editing needs Edit or EditOther access, and EditOther is checked only when Edit is
        // refused; without access a SecurityException is thrown and no timeline is returned.
        var allowed = edit
            ? await HasAccessAsync(userId, TimelineAccessType.Edit, cancellationToken).ConfigureAwait(false) || await HasAccessAsync(userId, TimelineAccessType.EditOther, cancellationToken).ConfigureAwait(false)
            : await HasAccessAsync(userId, TimelineAccessType.Read, cancellationToken).ConfigureAwait(false);
        if (!allowed)
        {
            throw new SecurityException("Not allowed.");
        }

        return timelines;
    }

    private Task<bool> HasAccessAsync(int userId, TimelineAccessType accessType, CancellationToken cancellationToken)
        => _timelineServiceHelper.HasAccessToTimelineAsync(userId, null, null, accessType, cancellationToken);

    private async Task EditAsync(int userId, Func<string[], Task> edit, CancellationToken cancellationToken)
    {
        var timelines = await GetTagTimelinesAsync(userId, true, cancellationToken).ConfigureAwait(false);
        await edit(timelines.Select(t => t.TimelineKey).ToArray()).ConfigureAwait(false);
        // A change is recorded for every tag timeline of the user, not only the one the edit
        // touched, and only after the edit completes without throwing.
        foreach (var timeline in timelines)
        {
            await _activityReportDatabase.EntityReportDatabase.AddChangeAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Renames the combinations that hold the tag after their tags; returns those left without tags.</summary>
    private async Task<int[]> UpdateGroupListsAsync(int groupId, CancellationToken cancellationToken)
    {
        // Read before the group list lock is taken; ids missing from this map, such as a
        // just-deleted tag, are dropped from the combinations.
        var groups = (await _activityReportDatabase.Groups.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(g => g.GroupId);
        return await _activityReportDatabase.GroupLists.UpdateAsync(d =>
        {
            foreach (var groupList in d.Items.Where(l => l.GroupIds.Contains(groupId)))
            {
                groupList.GroupIds = groupList.GroupIds.Where(groups.ContainsKey).ToArray();
                // The name is rebuilt from the remaining tags in their stored order, joined with
                // ", ".
                groupList.Name = string.Join(TagUtil.Separator, groupList.GroupIds.Select(id => groups[id].Name));
            }

            // Every combination with no tags is removed and returned, including any that was
            // already empty before this call.
            var emptied = d.Items.Where(l => l.GroupIds.Length == 0).Select(l => l.GroupListId).ToArray();
            d.Items.RemoveAll(l => l.GroupIds.Length == 0);
            return emptied;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Restricting the match to the given timeline keys makes an id from another user's timeline
    /// throw NotFoundException just like an unknown id.
    /// </summary>
    private static ReportGroup FindGroup(IEnumerable<ReportGroup> groups, string[] timelineKeys, int groupId)
        => groups.FirstOrDefault(g => g.GroupId == groupId && timelineKeys.Contains(g.TimelineKey)) ?? throw new NotFoundException($"Tag {groupId} not found.");

    private static ReportGroupList FindGroupList(IEnumerable<ReportGroupList> groupLists, string[] timelineKeys, int groupListId)
        => groupLists.FirstOrDefault(l => l.GroupListId == groupListId && timelineKeys.Contains(l.TimelineKey)) ?? throw new NotFoundException($"Tag combination {groupListId} not found.");
}
