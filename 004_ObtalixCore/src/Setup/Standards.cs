/*
 * Defines the accepted ranges, display names and Revit type names for text and dimension roles,
 * and checks a complete ObtalixStandards against those ranges. It also stores the standards as
 * indented JSON in a per-user application data file. Parsing is forgiving: broken JSON yields the
 * factory defaults, and each missing or fontless row falls back to its default row, so a loaded
 * result has a style for every role.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Setup;

/// <summary>ค่าที่ยอมรับได้ของมาตรฐาน</summary>
public static class Standards
{
    /// <summary>
    /// Bounds for text and dimension font sizes in millimetres. Problems treats both ends as valid,
    /// so 0.5 and 20.0 pass while 0.4 fails.
    /// </summary>
    public const double MinSizeMm = 0.5, MaxSizeMm = 20.0, MaxWitnessMm = 20.0;

    // ---- ชื่อที่คนเห็น และชื่อ type ใน Revit ----------------------

    public static string NameOf(TextRole role) => role switch
    {
        TextRole.Heading => "หัวข้อหลัก",
        TextRole.Subheading => "หัวข้อย่อย",
        TextRole.Detail => "รายละเอียด",
        _ => "รายละเอียดรอง",
    };

    /// <summary>
    /// Only Grid gets the grid label; every other dimension role is named as general.
    /// </summary>
    public static string NameOf(DimensionRole role) => role == DimensionRole.Grid
        ? "มิติกริด"
        : "มิติทั่วไป";

    /// <summary>
    /// Text type names are always the OBTALIX prefix plus the display name, so renaming a role
    /// label also renames its type in the model.
    /// </summary>
    public static string TypeName(TextRole role) => "OBTALIX " + NameOf(role);

    /// <summary>
    /// มิติกริดใช้ชื่อ type "LORRIVAN_Grid Dimension" ส่วนบทบาทอื่นใช้ชื่อ OBTALIX
    /// </summary>
    public static string TypeName(DimensionRole role) =>
        role == DimensionRole.Grid ? "LORRIVAN_Grid Dimension" : "OBTALIX " + NameOf(role);

    /// <summary>ชื่อเดิมของแต่ละบทบาท — ใช้หาโต๊ะของตัวเองในไฟล์เก่าก่อนเปลี่ยนชื่อ</summary>
    public static string FormerTypeName(DimensionRole role) => "OBTALIX " + NameOf(role);

    // ---- ความถูกต้อง ------------------------------------------------

    public static IReadOnlyList<string> Problems(ObtalixStandards standards)
    {
        ArgumentNullException.ThrowIfNull(standards);
        // Every failed check adds a message rather than stopping, so the caller sees all problems
        // at once. An empty list means the standards are acceptable.
        var problems = new List<string>();

        // Shared by text and dimension roles: a blank font and an out-of-range size are reported
        // separately, so one role can contribute two messages.
        void Check(string name, string font, double size)
        {
            if (string.IsNullOrWhiteSpace(font))
            {
                problems.Add(name + ": ยังไม่ได้เลือกฟอนต์");
            }

            var outOfRange = size is < MinSizeMm or > MaxSizeMm;
            if (outOfRange)
            {
                problems.Add($"{name}: ขนาดต้องอยู่ระหว่าง {MinSizeMm} ถึง {MaxSizeMm} มม.");
            }
        }

        foreach (var role in Enum.GetValues<TextRole>())
        {
            Check(NameOf(role), standards.Text[role].Font, standards.Text[role].SizeMm);
        }

        foreach (var role in Enum.GetValues<DimensionRole>())
        {
            var d = standards.Dimensions[role];
            Check(NameOf(role), d.Font, d.SizeMm);
            // Gap and extension must each lie from 0 to 20 mm inclusive. For example, a gap of -1
            // or 25 adds a message, while 0 and 20 do not.
            if (d.WitnessGapMm is < 0 or > 20)
            {
                problems.Add($"{NameOf(role)}: ระยะห่างจากวัตถุต้องอยู่ระหว่าง 0 ถึง {20} มม.");
            }

            if (d.WitnessExtensionMm is < 0 or > 20)
            {
                problems.Add($"{NameOf(role)}: ระยะเส้นยื่นต้องอยู่ระหว่าง 0 ถึง {20} มม.");
            }
        }

        return problems;
    }

    /// <summary>
    /// เตือนคนคุม — ฟอนต์ที่ไม่มีไทย หรือไม่มากับ Windows
    /// </summary>
    public static string? FontWarning(bool hasThai, bool comesWithWindows)
    {
        var warnings = new List<string>();
        if (!hasThai)
        {
            warnings.Add("ฟอนต์นี้ไม่มีตัวอักษรไทย — ข้อความภาษาไทยจะแสดงด้วยฟอนต์อื่น");
        }

        if (!comesWithWindows)
        {
            warnings.Add("ฟอนต์นี้ไม่ได้มากับ Windows — เครื่องอื่นที่เปิดไฟล์นี้อาจไม่มี");
        }

        // Example: a font without Thai that also does not come with Windows gives both messages
        // joined by " · ". A Thai font that comes with Windows gives null, meaning there is
        // nothing to show.
        return warnings.Count == 0 ? null : string.Join(" · ", warnings);
    }

    // ---- ไฟล์ -------------------------------------------------------
    //
    // JSON บนระบบไฟล์

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(), new ColorConverter() },
    };

    /// <summary>
    /// สะท้อนโครง <see cref="ObtalixStandards"/> ทั้งสองดิกต์
    /// </summary>
    private sealed record Stored(
        Dictionary<TextRole, TextStyle> Text,
        Dictionary<DimensionRole, DimensionStyle> Dimensions);

    /// <summary>
    /// Stores colours as their Hex string and reads them back through RgbColor.Parse, so the JSON
    /// holds a colour string rather than an object.
    /// </summary>
    private sealed class ColorConverter : JsonConverter<RgbColor>
    {
        public override RgbColor Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            RgbColor.Parse(reader.GetString()!);

        public override void Write(
            Utf8JsonWriter writer, RgbColor value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Hex);
    }

    /// <summary>
    /// Copies both dictionaries into the private Stored record, so the file's shape is set by
    /// Stored's Text and Dimensions properties.
    /// </summary>
    public static string Serialize(ObtalixStandards standards) =>
        JsonSerializer.Serialize(
            new Stored(
                new Dictionary<TextRole, TextStyle>(standards.Text),
                new Dictionary<DimensionRole, DimensionStyle>(standards.Dimensions)),
            Json);

    /// <summary>
    /// อ่านไฟล์ — ไฟล์เสียหรือไม่มีค่าช่องไหน ใช้ค่าตั้งโรงงาน
    /// </summary>
    public static ObtalixStandards Parse(string json)
    {
        Stored? stored;
        try
        {
            // A null argument becomes an empty string, which the serializer rejects with a
            // JsonException, so both return Defaults. A file holding just JSON null gives a null
            // Stored, and every row then takes its default.
            stored = JsonSerializer.Deserialize<Stored>(json ?? "", Json);
        }
        catch (JsonException)
        {
            return Defaults;
        }

        // โครงเก่าอาจไม่มีบาง row — ข้าม row ที่ขาด ใช้ค่าตั้งโรงงาน
        var text = Enum.GetValues<TextRole>().ToDictionary(
            role => role,
            role => stored?.Text?.GetValueOrDefault(role) is { Font: not null } style
                ? style
                : Defaults.Text[role]);

        // A dimension row is kept only when its Font is not null. A kept row gets an empty tick
        // mark if TickMark is null and red if Color is null; any other row is replaced by its
        // default. The text rows above follow the same Font rule without patching fields.
        var dimensions = Enum.GetValues<DimensionRole>().ToDictionary(
            role => role,
            role => stored?.Dimensions?.GetValueOrDefault(role) is { Font: not null } style
                ? style with
                {
                    TickMark = style.TickMark ?? "",
                    Color = style.Color ?? RgbColor.Red,
                }
                : Defaults.Dimensions[role]);

        // มิติกริดที่ยังเป็นค่าโรงงานชุดแรก (ระยะห่าง 1.5 มม. เส้นยื่น 0)
        // แปลงระยะห่างเป็นค่าโรงงานปัจจุบัน
        if (dimensions[DimensionRole.Grid] is { WitnessGapMm: 1.5, WitnessExtensionMm: 0 } oldGrid)
        {
            // Example: a stored grid with gap 1.5 and extension 0 becomes gap 5.0, today's
            // default, with extension 0. A grid with gap 1.5 and extension 1 is left as stored.
            dimensions[DimensionRole.Grid] =
                oldGrid with { WitnessGapMm = Defaults.Dimensions[DimensionRole.Grid].WitnessGapMm };
        }

        return new ObtalixStandards(text, dimensions);
    }

    /// <summary>
    /// ไฟล์ค่ากลาง
    /// </summary>
    public static string OfficeFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "standards.json");

    /// <summary>อ่านค่ากลาง — ไม่มีไฟล์ใช้ค่าตั้งโรงงาน</summary>
    public static ObtalixStandards LoadOffice()
    {
        try
        {
            // A missing file gives the factory defaults without reading. An existing file with bad
            // JSON also ends as defaults through Parse.
            return File.Exists(OfficeFile) ? Parse(File.ReadAllText(OfficeFile)) : Defaults;
        }
        catch (IOException)
        {
            // Only IOException is caught here, so a read failure such as a locked file falls back
            // to defaults.
            return Defaults;
        }
    }

    /// <summary>เขียนค่ากลาง — <c>false</c> ถ้าเขียนไม่ได้</summary>
    public static bool SaveOffice(ObtalixStandards standards, string? path = null)
    {
        try
        {
            var target = path ?? OfficeFile;
            // Creates the target's parent folders if needed, for example the OBTALIX and Revit
            // folders under application data on a first save of the office file.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, Serialize(standards));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // I/O and permission errors become false so the caller can report them; other
            // exceptions still propagate.
            return false;
        }
    }

    /// <summary>
    /// ค่าตั้งโรงงาน — ใช้ Tahoma ถ่ายลงตัวงานด้วย <c>ApplyStandardsOperation</c>
    /// </summary>
    public static ObtalixStandards Defaults { get; } = new(
        new Dictionary<TextRole, TextStyle>
        {
            [TextRole.Heading] = new("Tahoma", SizeMm: 3.5, Bold: true, Italic: false, Underline: false, null),
            [TextRole.Subheading] = new("Tahoma", SizeMm: 2.5, Bold: true, Italic: false, Underline: false, null),
            [TextRole.Detail] = new("Tahoma", SizeMm: 1.8, Bold: false, Italic: false, Underline: false, null),
            [TextRole.MinorDetail] = new("Tahoma", SizeMm: 1.5, Bold: false, Italic: false, Underline: false, null),
        },
        new Dictionary<DimensionRole, DimensionStyle>
        {
            // มิติทั่วไป: ระยะห่างจากวัตถุและเส้นยื่น 1.5 มม.
            [DimensionRole.General] = new DimensionStyle(
                "Tahoma", 1.8, RgbColor.Red, DimensionUnit.Metres, "",
                WitnessGapMm: 1.5, WitnessExtensionMm: 1.5),
            // มิติกริด: ระยะห่างจากวัตถุ 5 มม. ไม่มีเส้นยื่น
            [DimensionRole.Grid] = new DimensionStyle(
                "Tahoma", 1.8, RgbColor.Red, DimensionUnit.Metres, "",
                WitnessGapMm: 5.0, WitnessExtensionMm: 0),
        });
}
