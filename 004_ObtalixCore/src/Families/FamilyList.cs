using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obtalix.Core.Families
{
    /// <summary>One parameter of one family type, with the text it displays as.</summary>
    public sealed record ParameterValue(string Name, string Text, bool Editable);

    /// <summary>One family type found in the model: what the list shows and filters on.</summary>
    public sealed record FamilyTypeRow(
        string TypeGlobalId,
        string Category,
        string Family,
        string TypeName,
        int Count,
        IReadOnlyDictionary<string, ParameterValue> Values)
    {
        /// <summary>
        /// Used as the row's display text, for example "Single-Flush : 0915 x 2134mm".
        /// </summary>
        public string Label => Family + " : " + TypeName;
    }

    /// <summary>One column the list can show.</summary>
    public sealed record ParameterColumn(string Key, string Name);

    /// <summary>The parameters the list works with, by their Revit internal names.</summary>
    public static class ParameterKeys
    {
        /// <summary>Type Mark.</summary>
        public const string TypeMark = "bip:ALL_MODEL_TYPE_MARK";

        /// <summary>Description.</summary>
        public const string Description = "bip:ALL_MODEL_DESCRIPTION";

        /// <summary>Type Comments.</summary>
        public const string TypeComments = "bip:ALL_MODEL_TYPE_COMMENTS";

        /// <summary>
        /// Revit keeps a door or window's Type Mark in a parameter of its own.
        /// </summary>
        public const string DoorWindowTypeMark = "bip:WINDOW_TYPE_ID";

        /// <summary>
        /// The key a parameter is listed under: a door or window's own Type Mark is listed as the
        /// shared Type Mark, every other key as itself.
        /// </summary>
        public static string Listed(string key) =>
            key == DoorWindowTypeMark ? TypeMark : key;
    }

    /// <summary>What the family list shows and how far it narrows down.</summary>
    public static class FamilyList
    {
        /// <summary>
        /// The columns the list starts with.
        /// </summary>
        public static IReadOnlyList<string> DefaultColumns { get; } =
        [
            ParameterKeys.TypeComments,
            ParameterKeys.TypeMark,
            ParameterKeys.Description,
        ];

        /// <summary>
        /// The families' types, sorted by kind, family and type, that hold at least one instance.
        /// A type with nothing placed is not listed.
        /// </summary>
        public static IReadOnlyList<FamilyTypeRow> Rows(IEnumerable<FamilyTypeRow> types) =>
            types.Where(type => type.Count > 0)
                .OrderBy(type => type.Category, StringComparer.CurrentCulture)
                .ThenBy(type => type.Family, StringComparer.CurrentCulture)
                .ThenBy(type => type.TypeName, StringComparer.CurrentCulture)
                .ToList();

        /// <summary>The columns the types can show: every parameter one of them has, by its name.</summary>
        public static IReadOnlyList<ParameterColumn> Columns(IEnumerable<FamilyTypeRow> rows) =>
            rows.SelectMany(row => row.Values)
                .GroupBy(pair => pair.Key)
                .Select(group => new ParameterColumn(group.Key, group.First().Value.Name))
                .OrderBy(column => column.Name, StringComparer.CurrentCulture)
                .ThenBy(column => column.Key, StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// The chosen columns, in the order chosen, that the types can show; a chosen key no type
        /// has is left out.
        /// </summary>
        public static IReadOnlyList<ParameterColumn> Shown(IEnumerable<string> chosen, IReadOnlyList<ParameterColumn> available) =>
            chosen.Select(key => available.FirstOrDefault(column => column.Key == key)).OfType<ParameterColumn>().ToList();

        /// <summary>Whether a type, or any of the parameters shown for it, holds the search text.</summary>
        public static bool Matches(FamilyTypeRow row, string search, IEnumerable<string> shownKeys)
        {
            // A null or all-space search shows every row instead of none.
            var text = (search ?? "").Trim();
            if (text.Length == 0)
                return true;

            // Culture-aware and case-blind, so "door" finds "Door" in the user's own language
            // rules.
            bool Holds(string value) => value.Contains(text, StringComparison.CurrentCultureIgnoreCase);

            // Category, family and type are always searched, whatever columns are shown.
            return Holds(row.Category)
                || Holds(row.Family)
                || Holds(row.TypeName)
                // Only the shown parameters are searched; a hidden column is not.
                || shownKeys.Any(key => row.Values.TryGetValue(key, out var value) && Holds(value.Text));
        }
    }

    /// <summary>Which columns the family list shows, kept between sessions.</summary>
    public static class FamilyListColumns
    {
        /// <summary>
        /// Under APPDATA, which follows the Windows profile, so it goes with it when it moves
        /// between machines.
        /// </summary>
        public static string File => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "family-list-columns.json");

        /// <summary>The list as it is written to and read back from disk.</summary>
        public static string Serialize(IEnumerable<string> keys) =>
            JsonSerializer.Serialize(keys.ToList(), new JsonSerializerOptions { WriteIndented = true });

        /// <summary>
        /// What was written, or — for a file that is cut off or edited into the wrong shape — the
        /// defaults, so a bad file leaves the list working rather than empty.
        /// </summary>
        public static IReadOnlyList<string> Parse(string? json)
        {
            try
            {
                // An empty string is not valid JSON, so a missing or null text throws
                // JsonException and falls to the defaults; the literal "null" parses to null and
                // also gives the defaults.
                var keys = JsonSerializer.Deserialize<List<string>>(json ?? "");
                // An empty array is kept as an empty list, so a user who cleared every column sees
                // none rather than the defaults; blank keys are dropped.
                return keys is null
                    ? FamilyList.DefaultColumns
                    : keys.Where(key => !string.IsNullOrWhiteSpace(key)).ToList();
            }
            catch (JsonException)
            {
                // A file that is valid JSON but not a list of strings, such as an object, also
                // lands here.
                return FamilyList.DefaultColumns;
            }
        }

        /// <summary>What is saved, or the defaults the first time.</summary>
        public static IReadOnlyList<string> Load()
        {
            try
            {
                // A file that is missing means the list was never saved, so the defaults stand; a
                // read that fails midway falls to the catch below.
                return System.IO.File.Exists(File) ? Parse(System.IO.File.ReadAllText(File)) : FamilyList.DefaultColumns;
            }
            catch (IOException)
            {
                // Only IOException is caught here; an access denied on the read is not turned into
                // the defaults.
                return FamilyList.DefaultColumns;
            }
        }

        /// <summary>
        /// Nothing worth stopping the window for: the columns are remembered, nothing is lost if the
        /// write fails.
        /// </summary>
        public static void Save(IEnumerable<string> keys)
        {
            try
            {
                // Creates the OBTALIX and Revit folders on first save; it does nothing when they
                // already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                // The whole file is rewritten each time, so it holds only the latest choice.
                System.IO.File.WriteAllText(File, Serialize(keys));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
