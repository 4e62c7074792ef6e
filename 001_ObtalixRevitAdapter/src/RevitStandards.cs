using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Setup;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Keeps one drawing's engineering standards in the Revit file.
///
/// The single source of truth is a Data Storage holding the Standards source. Reading
/// falls back to the office standards where the file carries none.
/// </summary>
public static class RevitStandards
{
    private static class StandardPurpose
    {
        public const string TextRole = "standard-text-type";
        public const string DimensionRole = "standard-dimension-type";
        public const string Document = "obtalix-standards";
    }

    private static class Param
    {
        public const BuiltInParameter TextFont = (BuiltInParameter)(-1006300);
        public const BuiltInParameter TextSize = (BuiltInParameter)(-1006301);
        public const BuiltInParameter TextColor = (BuiltInParameter)(-1006304);
        public const BuiltInParameter TextBold = (BuiltInParameter)(-1006311);
        public const BuiltInParameter TextItalic = (BuiltInParameter)(-1006312);
        public const BuiltInParameter TextUnderline = (BuiltInParameter)(-1006313);
        public const BuiltInParameter TextWidthFactor = (BuiltInParameter)(-1006327);
        public const BuiltInParameter WitnessLineEx = (BuiltInParameter)(-1006404);
        public const BuiltInParameter WitnessGapEx = (BuiltInParameter)(-1006405);
        public const BuiltInParameter TickFlag = (BuiltInParameter)(-1006413);
        public const BuiltInParameter WitnessLineControl = (BuiltInParameter)(-1006432);
        public const BuiltInParameter ArrowHead = (BuiltInParameter)(-1006522);
    }

    /// <summary>The standards this file carries, or the office ones where it carries
    /// none.</summary>
    public static ObtalixStandards Read(Document document)
    {
        // If there is no storage, or its record has no Source, the office standards are used
        // instead.
        string? raw = Storage(document) is { } storage
            ? ManagedElementStorage.Read(storage)?.Source
            : null;
        return raw is null ? Standards.LoadOffice() : Standards.Parse(raw);
    }

    /// <summary>Whether this file already carries its own standards.</summary>
    public static bool IsKeptIn(Document document) => Storage(document) is not null;

    /// <summary>Every tick that loads in this file, sorted. Taken live, not remembered:
    /// the drawing keeps changing after a file was created and a remembered list is then
    /// wrong.</summary>
    public static IReadOnlyList<string> TickMarks(Document document)
        => new FilteredElementCollector(document).OfClass(typeof(ElementType))
            .Cast<ElementType>()
            .Where(type => type.get_Parameter(Param.TickFlag) is not null)
            .Select(type => type.Name)
            .Distinct()
            .OrderBy(name => name, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>The text type for a role — reused when one exists, because the user may
    /// have already fixed it up in the Type Properties dialog and that must win.</summary>
    /// <param name="bold">Returns the bold sibling of that same type, so a title the
    /// command has marked bold matches a text note the file would otherwise give its own
    /// type.</param>
    public static ElementId TextType(Document document, TextRole role, bool bold = false)
    {
        TextStyle style = Read(document).Text[role];
        // A style that is already bold uses the plain key, so no separate bold sibling is made for
        // it. For example, bold = true on a plain style looks up "<role>:bold", but on a bold
        // style it looks up "<role>".
        string key = bold && !style.Bold ? BoldKey(role) : role.ToString();
        TextNoteType? existing = Find<TextNoteType>(document, StandardPurpose.TextRole, key);
        return existing?.Id
            // A bold sibling that does not exist yet has to be made, or the very first
            // stamp falls back to the plain title despite the title being marked bold.
            ?? (key == role.ToString() ? Apply(document, role, style) : ApplyBold(document, role, style)).Id;
    }

    private static string BoldKey(TextRole role) => role + ":bold";

    /// <summary>The dimension type for a role — reused when one exists.</summary>
    public static DimensionType DimensionType(Document document, DimensionRole role)
    {
        DimensionType? existing = Find<DimensionType>(document, StandardPurpose.DimensionRole, role.ToString());
        if (existing is null)
            return Apply(document, role, Read(document).Dimensions[role]);

        // Refreshing on every use keeps a type made before a name was corrected from
        // keeping the old one.
        Refresh(document, existing, role);
        // A reused type gets only its witness gap rewritten here. Font, size, tick and units keep
        // whatever the file holds, so edits made in Type Properties survive.
        Set(existing, Param.WitnessGapEx, Feet(Read(document).Dimensions[role].WitnessGapMm));
        return existing;
    }

    /// <summary>Applies them, and keeps them in the file — so the drawing is
    /// self-describing, and so re-opening this file later does not have to be answered by
    /// the office file again.</summary>
    public static void Save(Document document, ObtalixStandards standards)
    {
        foreach (TextRole role in Enum.GetValues<TextRole>())
        {
            // Every role is written on each save, creating any type that is missing, so the file
            // always ends up with a full set.
            Apply(document, role, standards.Text[role]);
            // The bold sibling is only refreshed where one has already been made.
            if (Find<TextNoteType>(document, StandardPurpose.TextRole, BoldKey(role)) is not null)
                ApplyBold(document, role, standards.Text[role]);
        }
        foreach (DimensionRole role in Enum.GetValues<DimensionRole>())
            Apply(document, role, standards.Dimensions[role]);

        // An existing standards storage is reused, so the file keeps one record of its standards
        // rather than gaining a new one on every save.
        DataStorage storage = Storage(document) ?? DataStorage.Create(document);
        // The previous record is read so its KhElementId carries over. The identity then stays the
        // same across saves, and only the first save mints a new one.
        ManagedElementRecord? existing = ManagedElementStorage.Read(storage);
        ManagedElementStorage.Write(storage, new ManagedElementRecord(
            existing?.KhElementId ?? KhElementIds.New(),
            storage.UniqueId, StandardPurpose.Document, null, Standards.Serialize(standards), null));
    }

    private static TextNoteType Apply(Document document, TextRole role, TextStyle style)
        => Apply(document, role.ToString(), Standards.TypeName(role), style);

    private static TextNoteType ApplyBold(Document document, TextRole role, TextStyle style)
        => Apply(document, BoldKey(role), Standards.TypeName(role) + " (ตัวหนา)", style with { Bold = true });

    private static TextNoteType Apply(Document document, string key, string name, TextStyle style)
    {
        TextNoteType? type = Find<TextNoteType>(document, StandardPurpose.TextRole, key);
        if (type is null)
        {
            // New text types start as a copy of the file's default text type, so any parameter the
            // style does not set is inherited from it.
            type = (TextNoteType)((ElementType)document.GetElement(
                document.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType))).Duplicate(Unique(document, typeof(TextNoteType), name));
            Record(type, StandardPurpose.TextRole, key);
        }
        Set(type, Param.TextFont, style.Font);
        Set(type, Param.TextSize, Feet(style.SizeMm));
        // The width factor is always forced to 1.0, whatever the default type carried.
        Set(type, Param.TextWidthFactor, 1.0);
        Set(type, Param.TextBold, style.Bold ? 1 : 0);
        Set(type, Param.TextItalic, style.Italic ? 1 : 0);
        Set(type, Param.TextUnderline, style.Underline ? 1 : 0);
        Set(type, Param.TextColor, style.Color.RevitValue);
        return type;
    }

    private static DimensionType Apply(Document document, DimensionRole role, DimensionStyle style)
    {
        DimensionType? type = Find<DimensionType>(document, StandardPurpose.DimensionRole, role.ToString());
        if (type is null)
        {
            // The file's default linear dimension type, else any linear one that can be
            // copied.
            ElementType? source = document.GetElement(document.GetDefaultElementTypeId(
                    ElementTypeGroup.LinearDimensionType)) as DimensionType
                ?? new FilteredElementCollector(document).OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .FirstOrDefault(candidate => candidate.StyleType == DimensionStyleType.Linear
                        && ((ElementType)candidate).CanBeCopied);
            // A file with no copyable linear dimension type cannot get a standard dimension type,
            // and this stops the whole operation.
            if (source is null)
                throw new InvalidOperationException("ไฟล์นี้ไม่มี dimension type แบบเส้นตรงให้ทำสำเนา");

            type = (DimensionType)source.Duplicate(Unique(document, typeof(DimensionType), Standards.TypeName(role)));
            Record(type, StandardPurpose.DimensionRole, role.ToString());
        }

        Refresh(document, type, role);
        Set(type, Param.TextFont, style.Font);
        Set(type, Param.TextSize, Feet(style.SizeMm));
        Set(type, Param.TextColor, style.Color.RevitValue);
        Set(type, Param.WitnessGapEx, Feet(style.WitnessGapMm));
        Set(type, Param.WitnessLineEx, Feet(style.WitnessExtensionMm));
        // With no tick named, the arrowhead inherited from the copied type is kept.
        if (!string.IsNullOrEmpty(style.TickMark))
        {
            // Ticks are matched by exact, case-sensitive name. If nothing in the file matches, the
            // arrowhead is left unchanged rather than failing.
            ElementType? arrow = new FilteredElementCollector(document).OfClass(typeof(ElementType))
                .Cast<ElementType>()
                .FirstOrDefault(head => head.get_Parameter(Param.TickFlag) is not null
                    && head.Name == style.TickMark);
            if (arrow is not null)
                Set(type, Param.ArrowHead, arrow.Id);
        }
        if (style.Unit is DimensionUnit.Millimetres)
        {
            // Accuracy 1 rounds to whole millimetres, so 1234.6 mm shows as 1235.
            FormatOptions formatting = new(UnitTypeId.Millimeters) { Accuracy = 1 };
            type.SetUnitsFormatOptions(formatting);
        }
        else
        {
            // Accuracy 0.001 m keeps millimetre resolution while showing metres, so 1234.6 mm
            // shows as 1.235.
            FormatOptions formatting = new(UnitTypeId.Meters) { Accuracy = 0.001 };
            type.SetUnitsFormatOptions(formatting);
        }
        return type;
    }

    /// <summary>For the grid role, corrects a name the previous release wrote and
    /// puts its witness lines to the gap-to-element setting.</summary>
    private static void Refresh(Document document, DimensionType type, DimensionRole role)
    {
        // Every other role is left exactly as applied.
        if (role is not DimensionRole.Grid)
            return;

        string name = Standards.TypeName(role);
        // The rename is skipped where the file already owns a type of the new name.
        if (type.Name == Standards.FormerTypeName(role)
            && !type.Name.Equals(name, StringComparison.Ordinal)
            && !new FilteredElementCollector(document).OfClass(typeof(DimensionType))
                .Any(other => other.Name == name))
            type.Name = name;

        GapToElement(type);
    }

    /// <summary>
    /// Puts the witness line control on its gap-to-element option, recognised by what the
    /// option reads as rather than by its number. An option that cannot be set is
    /// skipped, and the original is restored when none reads as a gap.
    /// </summary>
    private static void GapToElement(DimensionType type)
    {
        static bool IsGap(Parameter p)
            => p.AsValueString()?.Contains("Gap", StringComparison.OrdinalIgnoreCase) == true;

        // Only an editable integer control can be stepped through the candidate values below.
        // Where the parameter is absent, read-only or stored another way, the type is left as it
        // is.
        if (type.get_Parameter(Param.WitnessLineControl) is not { IsReadOnly: false, StorageType: StorageType.Integer } target)
            return;
        // If the control already reads as a gap, it is not touched at all, so a working setting is
        // never cycled away.
        if (IsGap(target))
            return;

        // The starting value is kept so it can be put back if no candidate reads as a gap.
        int original = target.AsInteger();
        // Each candidate is written in turn and then judged by its display text. A value that is
        // set but does not read as a gap stays in place until the next candidate or the restore at
        // the end replaces it.
        foreach (int candidate in new[] { 0, 1, 2 })
        {
            if (candidate == original)
                continue;
            try { target.Set(candidate); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { continue; }
            if (IsGap(target))
                return;
        }
        // This is reached only when no candidate read as a gap, and it leaves the control exactly
        // as it was found.
        target.Set(original);
    }

    /// <summary>
    /// Only a record whose purpose is the standards document and which sits on its own element
    /// counts. A record carried over onto some other element is ignored.
    /// </summary>
    private static DataStorage? Storage(Document document)
        => new FilteredElementCollector(document).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .FirstOrDefault(storage => ManagedElementStorage.Read(storage) is { } record
                && record.Purpose == StandardPurpose.Document
                && record.IsOnItsOwnElement(storage.UniqueId));

    /// <summary>
    /// The role is matched against the record's Source, and only the first match is returned.
    /// </summary>
    private static T? Find<T>(Document document, string purpose, string role) where T : ElementType
        => new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>()
            .FirstOrDefault(type => ManagedElementStorage.Read(type) is { } record
                && record.Purpose == purpose
                && record.Source == role
                && record.IsOnItsOwnElement(type.UniqueId));

    private static void Record(Element type, string purpose, string role)
        => ManagedElementStorage.Write(type, new ManagedElementRecord(
            KhElementIds.New(), type.UniqueId, purpose, null, role, null));

    /// <summary>Writes one parameter, silently skipping an absent or read-only one. A type
    /// from some other country's template may lack a parameter this one has, and that
    /// cannot be allowed to abort the duplicate already half-made.</summary>
    private static void Set(Element element, BuiltInParameter id, object value)
    {
        // An absent or read-only parameter is skipped without error, so one missing parameter does
        // not stop the rest from being written.
        if (element.get_Parameter(id) is not { IsReadOnly: false } parameter)
            return;

        // Only string, int, double and ElementId values are written; a value of any other type
        // does nothing.
        switch (value)
        {
            case string text: parameter.Set(text); break;
            case int number: parameter.Set(number); break;
            case double number: parameter.Set(number); break;
            case ElementId linked: parameter.Set(linked); break;
        }
    }

    private static string Unique(Document document, Type type, string name)
    {
        // All elements of the given class count as taken, including types this code did not
        // create.
        HashSet<string> taken = new FilteredElementCollector(document).OfClass(type)
            .Select(element => element.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string candidate = name;
        // Names are compared without regard to case. For example, if "Note" and "note 2" are both
        // taken, the result is "Note 3".
        for (int copy = 2; taken.Contains(candidate); copy++)
            candidate = $"{name} {copy}";
        return candidate;
    }

    /// <summary>Millimetres in the internal length unit Revit expects.</summary>
    private static double Feet(double millimetres)
        => UnitUtils.ConvertToInternalUnits(millimetres, UnitTypeId.Millimeters);
}
