namespace Obtalix.Core.Dimensions;

/// <summary>
/// Shared rules for OBTALIX-owned grid dimension types.
/// </summary>
public static class GridDimensionTypes
{
   /// <summary>
   /// Suffix carried by every grid dimension type OBTALIX creates.
   /// </summary>
   public const string Suffix = " (OBTALIX กริด)";

   /// <summary>
   /// Chooses the OBTALIX-owned grid dimension type to reuse from all visible Dimension types.
   ///
   /// The caller passes every candidate. A type counts as owned only when its "grid-dimension-type"
   /// record is on its own element. The chosen type is reused when it is owned; otherwise an owned
   /// type whose recorded source is the chosen type is reused.
   /// </summary>
   /// <returns>
   /// The chosen type's id when it is a valid OBTALIX type; otherwise a valid OBTALIX type of
   /// the same source when there is one; otherwise null (create a type).
   /// </returns>
   public static string? Existing(
       string? chosenUniqueId,
       IEnumerable<Candidate> types)
   {
      ArgumentNullException.ThrowIfNull(types);

      // Only a record stored on the element it names counts, so a copy carried onto another type
      // by a review doc or export is never reused.
      var owned = types
          .Where(type => type.Record is { Purpose: ManagedElementRecord.GridDimensionType }
              && type.Record.IsOnItsOwnElement(type.UniqueId))
          .ToList();

      // An owned chosen type wins over any other type recorded with it as source; a null chosen id
      // matches no type here.
      var chosen = owned.FirstOrDefault(type => type.UniqueId == chosenUniqueId)?.UniqueId;
      if (chosen is not null)
      {
         return chosen;
      }

      // Record is non-null for every owned type. When several owned types share this source, the
      // first in the caller's order is reused.
      var bySource = owned.FirstOrDefault(type => type.Record!.Source == chosenUniqueId);
      return bySource?.UniqueId;
   }

   /// <summary>
   /// Name for the grid dimension type OBTALIX creates from <paramref name="chosenName"/>:
   /// the name + Suffix, increased to the first free " N"; collisions are case-insensitive, as
   /// Revit treats names.
   /// </summary>
   public static string NameFor(string chosenName, IEnumerable<string> takenNames)
   {
      ArgumentNullException.ThrowIfNull(takenNames);

      // Case-insensitive set, so "Foo (OBTALIX กริด)" and "FOO (OBTALIX กริด)" count as the same
      // name.
      var taken = new HashSet<string>(takenNames, StringComparer.OrdinalIgnoreCase);
      var name = chosenName + Suffix;
      // Numbering starts at 2, because the unnumbered name stands as the first: with the base name
      // and " 2" taken, the result ends in " 3".
      for (var n = 2; taken.Contains(name); n++)
      {
         name = chosenName + Suffix + " " + n;
      }

      return name;
   }

   /// <summary>
   /// A dimension type's record together with its element's unique id, carried through
   /// <see cref="Existing"/>.
   /// </summary>
   public sealed record Candidate(string UniqueId, ManagedElementRecord? Record);
}
