using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Views;

namespace Obtalix.Core.Colorizer;

/// <summary>
/// What one colouring or restoring comes to: the change set to apply (null when nothing changes),
/// how many elements get a colour, how many go back to how they were, and the elements left alone
/// because their override was changed by hand since the colorizer set it.
/// </summary>
public sealed record ColorizePlan(
    IChangeSet? ChangeSet,
    int ToColor,
    int ToRestore,
    IReadOnlyList<string> Conflicts,
    IReadOnlyList<string> Views);

public static partial class ColorizePlanner
{
    /// <summary>
    /// Colours the targets in one view. Each element keeps the override it had before the
    /// colorizer first touched it, so a later restore puts that back. An element the record holds
    /// whose override no longer shows the colour put on it was changed by hand: it is left alone
    /// and dropped from the record. Elements the record holds that this run does not colour again
    /// go back to how they were.
    /// </summary>
    public static ColorizePlan Apply(string viewGlobalId, string viewName, IReadOnlyList<ColorizeTarget> targets,
        ColorizeRecord record, IReadOnlyDictionary<string, SurfaceOverride> overrides, long solidPattern)
    {
        var held = record.Entries.GroupBy(e => e.ElementGlobalId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var operations = new List<ChangeOperation>();
        var kept = new List<ColorizeEntry>();
        var conflicts = new List<string>();
        var colour = 0;
        var restore = 0;
        var targeted = new HashSet<string>(StringComparer.Ordinal);

        foreach (var target in targets)
        {
            if (!targeted.Add(target.ElementGlobalId)) continue;
            var now = Current(overrides, target.ElementGlobalId);
            var original = now;
            if (held.TryGetValue(target.ElementGlobalId, out var entry))
            {
                // Changed by hand since it was coloured: not ours to overwrite.
                if (!now.Shows(entry.Applied)) { conflicts.Add(target.ElementGlobalId); continue; }
                original = entry.Original;
            }
            kept.Add(new ColorizeEntry(target.ElementGlobalId, original, target.Colour));
            if (now.Shows(target.Colour) && now.SurfacePattern == solidPattern) continue;
            operations.Add(new SetSurfaceOverrideOperation(viewGlobalId, viewName, target.ElementGlobalId,
                SurfaceOverride.SolidFill(target.Colour, solidPattern)));
            colour++;
        }

        foreach (var entry in held.Values.Where(e => !targeted.Contains(e.ElementGlobalId)))
        {
            if (!Current(overrides, entry.ElementGlobalId).Shows(entry.Applied)) { conflicts.Add(entry.ElementGlobalId); continue; }
            operations.Add(new SetSurfaceOverrideOperation(viewGlobalId, viewName, entry.ElementGlobalId, entry.Original));
            restore++;
        }

        var next = new ColorizeRecord(kept);
        if (operations.Count > 0 || !Same(record, next))
            operations.Add(new SaveColorizeRecordOperation(viewGlobalId, viewName, next));
        return new ColorizePlan(operations.Count == 0 ? null : new ChangeSet("OBTALIX: ลงสี " + viewName, operations),
            colour, restore, conflicts, [viewName]);
    }

    /// <summary>
    /// Puts every element the view's record holds back to the override it had before. Elements
    /// changed by hand since are left alone. The record is emptied.
    /// </summary>
    public static ColorizePlan Restore(string viewGlobalId, string viewName, ColorizeRecord record,
        IReadOnlyDictionary<string, SurfaceOverride> overrides)
    {
        if (record.Entries.Count == 0)
            return new ColorizePlan(null, 0, 0, [], [viewName]);
        var operations = new List<ChangeOperation>();
        var conflicts = new List<string>();
        foreach (var entry in record.Entries.DistinctBy(e => e.ElementGlobalId))
        {
            if (!Current(overrides, entry.ElementGlobalId).Shows(entry.Applied)) { conflicts.Add(entry.ElementGlobalId); continue; }
            operations.Add(new SetSurfaceOverrideOperation(viewGlobalId, viewName, entry.ElementGlobalId, entry.Original));
        }
        var restored = operations.Count;
        operations.Add(new SaveColorizeRecordOperation(viewGlobalId, viewName, ColorizeRecord.Empty));
        return new ColorizePlan(new ChangeSet("OBTALIX: คืนค่าสี " + viewName, operations), 0, restored, conflicts, [viewName]);
    }

    /// <summary>Several views' plans as one change set and one count, under one undo name.</summary>
    public static ColorizePlan Combine(IReadOnlyList<ColorizePlan> plans, string description)
    {
        var operations = plans.Where(p => p.ChangeSet is not null).SelectMany(p => p.ChangeSet!.Operations).ToList();
        return new ColorizePlan(
            operations.Count == 0 ? null : new ChangeSet(description, operations),
            plans.Sum(p => p.ToColor), plans.Sum(p => p.ToRestore),
            [.. plans.SelectMany(p => p.Conflicts)], [.. plans.SelectMany(p => p.Views)]);
    }

    private static SurfaceOverride Current(IReadOnlyDictionary<string, SurfaceOverride> overrides, string id) =>
        overrides.TryGetValue(id, out var now) ? now : SurfaceOverride.None;

    private static bool Same(ColorizeRecord a, ColorizeRecord b) =>
        a.Entries.Count == b.Entries.Count && a.Entries.Zip(b.Entries).All(p => p.First == p.Second);
}
