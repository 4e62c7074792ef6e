using System.IO;
using System.Text.Json;

namespace Obtalix.Core.Wiring;

/// <summary>
/// What the panel box asks the wiring to look like. It is read from
/// <see cref="File"/> and written back when the user confirms, so the next box
/// comes up with last time's choice rather than a new default.
/// </summary>
/// <param name="LineStyle">The <b>name</b> of the line style the wire is drawn
/// with. It is looked up in the project by that name.</param>
/// <param name="HopSizeMm">The little arc a wire makes to clear what it
/// crosses. It is 1.5, 2 or 3 mm, the three sizes on the box.</param>
/// <param name="CheckExisting">Whether wiring that is already there is checked.</param>
/// <param name="Shape">Straight, or one of the radius lines. See
/// <see cref="WiringShape"/>. Defaults to straight.</param>
/// <param name="ArcDegrees">The swing of a radius line, one of
/// <see cref="ArcAngles"/>. It is ignored while the shape is straight.</param>
public sealed record WiringSettings(
    string LineStyle,
    double HopSizeMm,
    bool CheckExisting,
    WiringShape Shape = WiringShape.Linear,
    double ArcDegrees = 90
)
{
    /// <summary>
    /// What the box starts showing. It is also used when the file cannot be
    /// read.
    /// </summary>
    public static WiringSettings Defaults { get; } = new(LineStyle: "KH_Wiring",
                                                          HopSizeMm: 2,
                                                          CheckExisting: true);

    /// <summary>The arcs a radius line may swing, in degrees.</summary>
    public static IReadOnlyList<double> ArcAngles { get; } = new[] { 60.0, 75, 90, 120 };

    /// <summary>
    /// The three hop sizes, each with the label the box shows for it.
    /// </summary>
    public static IReadOnlyList<(double Mm, string Label)> HopSizes { get; } = new[]
    {
        (1.5, "เล็ก · 1.5 มม."),
        (2.0, "กลาง · 2 มม."),
        (3.0, "ใหญ่ · 3 มม."),
    };

    /// <summary>
    /// Where the settings live: <c>%APPDATA%\OBTALIX\Revit\auto-wiring.json</c>.
    /// </summary>
    public static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "auto-wiring.json");

    /// <summary>
    /// The whole record is written, shape and angle included, so a saved file round-trips through
    /// Parse with nothing lost.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Lenient by design. Whatever the box shows must be usable, even when the
    /// text is missing, malformed or has a hop size in it that no longer exists.
    /// </summary>
    public static WiringSettings Parse(string json)
    {
        // Only a JsonException is caught. Any other exception from Deserialize reaches the caller.
        try
        {
            // A null text is read as empty, which fails as JSON and falls to the catch, giving
            // Defaults.
            var read = JsonSerializer.Deserialize<WiringSettings>(json ?? string.Empty);
            // A blank line style or a hop size outside the three offered sizes discards the whole
            // file, not just that field. The sizes are compared exactly, so 2.0001 counts as
            // unknown.
            if (read is null || string.IsNullOrWhiteSpace(read.LineStyle) || HopSizes.All(h => h.Mm != read.HopSizeMm))
                return Defaults;
            // A shape is checked against the enum rather than trusted. The
            // angle is checked against the choices, like the size.
            return read with
            {
                Shape = Enum.IsDefined(read.Shape) ? read.Shape : WiringShape.Linear,
                ArcDegrees = ArcAngles.Contains(read.ArcDegrees) ? read.ArcDegrees : Defaults.ArcDegrees,
            };
        }
        catch (JsonException) { return Defaults; }
    }

    /// <summary>
    /// The settings as last saved. They are read fresh on every call. A file
    /// that is not there is not a mistake: it falls back to
    /// <see cref="Defaults"/>.
    /// </summary>
    public static WiringSettings Load()
    {
        // Parse already copes with any text, so only a failed read needs catching here. An
        // UnauthorizedAccessException is not an IOException and still escapes.
        try { return System.IO.File.Exists(File) ? Parse(System.IO.File.ReadAllText(File)) : Defaults; }
        catch (IOException) { return Defaults; }
    }

    /// <summary>
    /// Failure is not fatal. The wiring still happens; this only failed to
    /// remember.
    /// </summary>
    public void Save()
    {
        // Only IO and access failures are swallowed. A JSON or other failure would still surface.
        try
        {
            // The folder may not exist on first use, and WriteAllText will not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            // The file is overwritten whole, so a failure partway can leave a truncated file.
            // Parse then reads it back as Defaults.
            System.IO.File.WriteAllText(File, ToJson());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
