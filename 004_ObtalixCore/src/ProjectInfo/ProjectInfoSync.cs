using System.Collections.Generic;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.ProjectInfo;

/// <summary>How the stored and model values for one field relate.</summary>
public enum FieldSyncStatus
{
  /// <summary>Identical after trimming.</summary>
  InSync,

  /// <summary>Differ, and both sides have a non-empty value — the user must pick.</summary>
  Conflict,

  /// <summary>The model has a value, the storage side is empty.</summary>
  OnlyInModel,

  /// <summary>The storage side has a value, the model is empty.</summary>
  OnlyInStorage,
}

/// <summary>One field's view: its <see cref="ProjectInfoField"/>, each side's value, and the computed <see cref="FieldSyncStatus"/>.</summary>
public sealed record FieldComparison(
  ProjectInfoField Field,
  string StoredValue,
  string ModelValue,
  FieldSyncStatus Status);

/// <summary>
/// The one composition point for this family's side-by-side comparison and sync:
/// <see cref="Compare"/> reports every field's <see cref="FieldSyncStatus"/>, and
/// <see cref="BuildChangeSet"/> mirrors the chosen values back over the model side as a
/// <see cref="ChangeSet"/>.
/// </summary>
public static class ProjectInfoSync
{
  /// <summary>
  /// Every field's comparison between <paramref name="stored"/> and <paramref name="model"/>
  /// (the live model's current values), whitespace-trimmed before the "==" test, in
  /// <see cref="ProjectInfoFields.All"/> order.
  /// </summary>
  public static IReadOnlyList<FieldComparison> Compare(ProjectInfoValues stored, ProjectInfoValues model)
  {
    System.ArgumentNullException.ThrowIfNull(stored);
    System.ArgumentNullException.ThrowIfNull(model);

    // Capacity matches the field count since exactly one comparison is added per field.
    var comparisons = new List<FieldComparison>(ProjectInfoFields.All.Count);
    foreach (var field in ProjectInfoFields.All)
    {
      var storedValue = stored.Get(field);
      var modelValue = model.Get(field);
      comparisons.Add(new FieldComparison(field, storedValue, modelValue, StatusOf(storedValue, modelValue)));
    }

    return comparisons;
  }

  /// <summary>True iff any comparison is a <see cref="FieldSyncStatus.Conflict"/>.</summary>
  public static bool HasConflicts(IEnumerable<FieldComparison> comparisons)
  {
    foreach (var comparison in comparisons)
    {
      if (comparison.Status == FieldSyncStatus.Conflict)
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// A <see cref="ChangeSet"/> mirroring <paramref name="chosen"/> over <paramref name="model"/>
  /// (the live model's current values): one <see cref="SetParameterOperation"/> per field whose
  /// chosen value actually differs from what the model already carries — unchanged fields are
  /// never written, so an already-in-sync pair produces an empty set.
  /// </summary>
  public static ChangeSet BuildChangeSet(string projectInfoGlobalId, ProjectInfoValues chosen, ProjectInfoValues model)
  {
    System.ArgumentNullException.ThrowIfNull(chosen);
    System.ArgumentNullException.ThrowIfNull(model);

    var operations = MirrorOperations(projectInfoGlobalId, chosen, model);
    return new ChangeSet("ตั้งข้อมูลโครงการ", operations);
  }

  /// <summary>
  /// Like <see cref="BuildChangeSet"/> but leads with a
  /// <see cref="SaveProjectInfoOperation"/> carrying the record itself ahead of the same
  /// mirroring operations.
  /// </summary>
  public static ChangeSet BuildSaveChangeSet(
    string projectInfoGlobalId, ProjectInfoRecord record, ProjectInfoValues model)
  {
    System.ArgumentNullException.ThrowIfNull(record);
    System.ArgumentNullException.ThrowIfNull(model);

    // The save operation goes first so the record is stored ahead of the parameter writes that
    // mirror its values.
    var operations = new List<ChangeOperation> { new SaveProjectInfoOperation(record) };
    // Mirroring uses the record's own values, so what is saved and what is written to the model
    // cannot diverge.
    operations.AddRange(MirrorOperations(projectInfoGlobalId, record.Values, model));
    return new ChangeSet("ตั้งข้อมูลโครงการ", operations);
  }

  /// <summary>One <see cref="SetParameterOperation"/> per field whose <paramref name="chosen"/>
  /// value actually differs from <paramref name="model"/>'s — the shared mirroring step
  /// <see cref="BuildChangeSet"/> and <see cref="BuildSaveChangeSet"/> both use.</summary>
  private static IEnumerable<ChangeOperation> MirrorOperations(
    string projectInfoGlobalId, ProjectInfoValues chosen, ProjectInfoValues model)
  {
    foreach (var field in ProjectInfoFields.All)
    {
      var chosenValue = chosen.Get(field);
      // Fields that already match after trimming produce no operation, so a fully in-sync pair
      // yields an empty change set.
      if (Same(chosenValue, model.Get(field)))
      {
        continue;
      }

      // The written value is trimmed, which keeps the model consistent with the trimmed equality
      // Compare uses.
      yield return new SetParameterOperation(
        projectInfoGlobalId,
        ProjectInfoFields.RevitBuiltInParameter(field),
        chosenValue.Trim(),
        ProjectInfoFields.DisplayName(field));
    }
  }

  private static FieldSyncStatus StatusOf(string stored, string model)
  {
    var storedEmpty = string.IsNullOrWhiteSpace(stored);
    var modelEmpty = string.IsNullOrWhiteSpace(model);
    // Sameness is tested before emptiness, so two blank-or-whitespace sides count as InSync rather
    // than falling through to OnlyInStorage.
    if (Same(stored, model))
    {
      return FieldSyncStatus.InSync;
    }

    // Past the sameness test the sides differ, so two non-empty values can only be a conflict.
    if (!storedEmpty && !modelEmpty)
    {
      return FieldSyncStatus.Conflict;
    }

    // Exactly one side is blank here; a blank model means the stored side holds the value.
    return modelEmpty ? FieldSyncStatus.OnlyInStorage : FieldSyncStatus.OnlyInModel;
  }

  /// <summary>
  /// Comparison is ordinal after trimming: "ABC " equals "ABC", but "abc" differs from "ABC". Null
  /// inputs are not guarded here.
  /// </summary>
  private static bool Same(string left, string right) =>
    string.Equals(left.Trim(), right.Trim(), System.StringComparison.Ordinal);
}
