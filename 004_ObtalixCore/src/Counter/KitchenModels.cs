using Obtalix.Core.Colorizer;
using Obtalix.Core.Contour;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Counter;

/// <summary>One piece of joinery.</summary>
public sealed class Cabinet
{
    public string Id { get; set; } = "";
    /// <summary>Which length of counter it belongs to.</summary>
    public string Run { get; set; } = "A";
    public CabinetLayer Layer { get; set; }
    public CabinetKind Kind { get; set; }
    /// <summary>Along its run.</summary>
    public double Offset { get; set; }
    public double Width { get; set; }
    public bool LockPosition { get; set; }
    public bool LockSize { get; set; }
    /// <summary>A material key, or null for the kitchen default.</summary>
    public string? Material { get; set; }

    /// <summary>
    /// A shallow copy: every property is a value type or an immutable string, so the copy shares
    /// nothing that can change.
    /// </summary>
    public Cabinet Copy() => (Cabinet)MemberwiseClone();

    /// <summary>
    /// Any kind not listed, including one added later, falls through to the filler-strip label.
    /// </summary>
    public static string Thai(CabinetKind kind) => kind switch
    {
        CabinetKind.Door        => "บานเปิด",
        CabinetKind.DoubleDoor  => "บานเปิดคู่",
        CabinetKind.Drawer      => "ลิ้นชัก",
        CabinetKind.Sink        => "ซิงก์",
        CabinetKind.Appliance   => "ช่องเครื่องใช้ไฟฟ้า",
        CabinetKind.Open        => "ช่องเปล่า",
        CabinetKind.Corner      => "ตู้มุม",
        _                       => "แผ่นปิดช่อง",
    };

    /// <summary>Whether resizing is refused: a sink or an appliance has a carcass made to fit it.</summary>
    public bool FixedWidth => LockSize || Kind is CabinetKind.Sink or CabinetKind.Appliance;
}

/// <summary>A kitchen: its shape, sizes in millimetres, materials and cabinets.</summary>
public sealed class KitchenSpec
{
    /// <summary>
    /// Only the part before the first dot is compared when a file is read, so a file of the same
    /// major version opens.
    /// </summary>
    public const string Version = "0.1.0";
    /// <summary>A cabinet narrower than this is not buildable joinery, and its
    /// handle would span past the front.</summary>
    public const double MinWidth = 150;

    public string SchemaVersion { get; set; } = Version;
    public string Name { get; set; } = "ชุดครัว 1";

    public KitchenShape Shape { get; set; } = KitchenShape.Straight;
    public CounterBuild Build { get; set; } = CounterBuild.Light;
    public bool Flip { get; set; }

    /// <summary>The lengths of the counter, in mm.</summary>
    public double A { get; set; } = 3000;
    public double B { get; set; } = 2000;
    public double C { get; set; } = 1500;

    public bool BaseOn { get; set; } = true;
    public bool WallOn { get; set; } = true;
    public bool TopOn { get; set; } = true;

    /// <summary>The counter runs along a wall: a shallow counter, not an island.</summary>
    public double Depth { get; set; } = 600;
    public double Height { get; set; } = 900;
    public double TopThickness { get; set; } = 38;
    public double TopOverhang { get; set; } = 18;
    public double Plinth { get; set; } = 100;

    public double WallDepth { get; set; } = 350;
    public double WallHeight { get; set; } = 720;
    /// <summary>
    /// The height from the floor to the underside of the wall cabinets.
    /// </summary>
    public double WallBottom { get; set; } = 1350;     // above the base run

    /// <summary>The thickness of a carcass's side.</summary>
    public double PartitionThickness { get; set; } = 38;
    public double SlabThickness { get; set; } = 600;
    public CornerStyle Corner { get; set; } = CornerStyle.Filler;
    public HandleStyle Handle { get; set; } = HandleStyle.Bar;

    /// <summary>The width of the filler strip where a corner meets the cabinet at its end.</summary>
    public double CornerFiller { get; set; } = 40;
    public double CornerLeg { get; set; } = 600;      // an L-shape's return
    public double CornerCut { get; set; } = 120;      // a diagonal's width
    public double CornerRadius { get; set; } = 350;   // a curve's

    /// <summary>The size of the chosen corner style, read from and written to
    /// that style's own setting.</summary>
    [JsonIgnore] public double CornerSize
    {
        // Filler and any style without a size of its own read and write CornerFiller.
        get => Corner switch
        {
            CornerStyle.LShape => CornerLeg,
            CornerStyle.Diagonal => CornerCut,
            CornerStyle.Curved => CornerRadius,
            _ => CornerFiller,
        };
        // Writing a size changes only the current style's setting; the other styles keep theirs
        // for when they are chosen again.
        set { switch (Corner) { case CornerStyle.LShape: CornerLeg = value; break; case CornerStyle.Diagonal: CornerCut = value; break; case CornerStyle.Curved: CornerRadius = value; break; default: CornerFiller = value; break; } }
    }

    /// <summary>A masonry kitchen's runs always meet in a closed corner.
    /// A light kitchen keeps its choice.</summary>
    [JsonIgnore] public CornerStyle CornerBuilt => Build == CounterBuild.Masonry ? CornerStyle.Closed : Corner;

    public double SinkWidth { get; set; } = 900;
    public double ApplianceWidth { get; set; } = 600;

    public KitchenFill Fill { get; set; } = KitchenFill.Split;
    /// <summary>Widths the standard-sizes fill draws from, widest first.</summary>
    public List<double> AllowedWidths { get; set; } = [900, 800, 600, 450];
    /// <summary>The range of widths a filler strip may take.</summary>
    public double FillerMin { get; set; } = 150;
    public double FillerMax { get; set; } = 300;

    public string Material { get; set; } = "White";
    public string FrontMaterial { get; set; } = "White";
    public string TopMaterial { get; set; } = "Stone";

    // Id counters ride with the spec so a regenerated kitchen can never reuse
    // an id, and so a saved file reopens where it left off.
    public int NextBase { get; set; } = 1;
    public int NextWall { get; set; } = 1;
    public int NextFiller { get; set; } = 1;

    public List<Cabinet> Cabinets { get; set; } = [];

    [JsonIgnore]
    public IReadOnlyList<string> Runs => Shape switch
    {
        KitchenShape.Straight => ["A"],
        KitchenShape.L => ["A", "B"],
        _ => ["A", "B", "C"],
    };

    /// <summary>
    /// Any run name other than "B" or "C" reads as run A.
    /// </summary>
    public double Length(string run) => run switch { "B" => B, "C" => C, _ => A };
    /// <summary>
    /// Every layer except Wall takes the base depth.
    /// </summary>
    public double DepthOf(CabinetLayer layer) => layer != CabinetLayer.Wall ? Depth : WallDepth;

    /// <summary>
    /// Ids are zero-padded to two digits, so "B01"; past 99 they grow to three digits and no longer
    /// sort as text. The counter advances on every call, used or not.
    /// </summary>
    public string NewId(CabinetLayer layer) => layer != CabinetLayer.Wall
        ? $"B{NextBase++:00}" : $"W{NextWall++:00}";

    public string NewFillerId() => $"F{NextFiller++:00}";

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public static KitchenSpec FromJson(string json)
    {
        KitchenSpec? spec;
        // Only a JsonException is wrapped; other failures pass through unchanged.
        try { spec = JsonSerializer.Deserialize<KitchenSpec>(json, Options); }
        catch (JsonException e) { throw new FormatException("ไฟล์ชุดครัวอ่านไม่ได้: " + e.Message, e); }
        // The JSON literal null deserialises to null rather than throwing, so it is caught here.
        if (spec is null) throw new FormatException("ไฟล์ชุดครัวว่าง");
        // A file whose major version differs is refused, whatever its minor version.
        if (spec.SchemaVersion.Split('.')[0] != Version.Split('.')[0])
            throw new FormatException($"ไฟล์ชุดครัวรุ่น {spec.SchemaVersion} ใช้กับรุ่นนี้ไม่ได้ ({Version})");
        return spec;
    }

    /// <summary>
    /// A round trip through JSON gives a deep copy, cabinet list included, and keeps the id
    /// counters.
    /// </summary>
    public KitchenSpec Copy() => FromJson(ToJson());

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>
/// Undo and redo for the kitchen ribbon. Push the spec after every change;
/// Undo and Redo hand back the spec to rebuild from.
/// </summary>
public sealed class KitchenHistory
{
    private readonly List<string> _states = [];
    private int _at = -1;

    public KitchenHistory(KitchenSpec start) => Push(start);

    public void Push(KitchenSpec spec)
    {
        var json = spec.ToJson();
        // The spec is compared as serialised text, so pushing an unchanged kitchen adds no undo
        // step.
        if (_at >= 0 && _states[_at] == json) return;   // nothing was changed
        // A new change discards every redo state ahead of the current one.
        _states.RemoveRange(_at + 1, _states.Count - _at - 1);
        _states.Add(json);
        _at = _states.Count - 1;
    }

    /// <summary>
    /// The first state is the starting kitchen and can never be undone past.
    /// </summary>
    public bool CanUndo => _at > 0;
    public bool CanRedo => _at < _states.Count - 1;

    /// <summary>
    /// A fresh spec is deserialised each time, so editing the returned spec cannot alter the stored
    /// history.
    /// </summary>
    public KitchenSpec? Undo() => !CanUndo ? null : KitchenSpec.FromJson(_states[--_at]);
    public KitchenSpec? Redo() => !CanRedo ? null : KitchenSpec.FromJson(_states[++_at]);
}

/// <summary>Which way round a counter sits in the room: a number of quarter turns
/// clockwise in plan, and whether it is mirrored.</summary>
public readonly record struct KitchenTurn(int Quarter, bool Mirror)
{
    /// <summary>
    /// Four turns bring it back to zero. A negative Quarter stays negative, and Map still treats it
    /// as the same turn backwards.
    /// </summary>
    public KitchenTurn Next() => this with { Quarter = (Quarter + 1) % 4 };
    public KitchenTurn Flipped() => this with { Mirror = !Mirror };

    /// <summary>A point turned clockwise as one views the plan. cos/sin are rounded
    /// to whole numbers, so a quarter turn is exact.</summary>
    public (double X, double Y) Map(double x, double y)
    {
        // The kitchen's points are built with y pointing the other way.
        y = -y;
        // Mirroring is applied before turning, so a mirrored counter turns the same way round as
        // an unmirrored one.
        if (Mirror) x = -x;
        double t = Quarter * Math.PI / 2;
        // Rounding leaves only 0, 1 or -1; Quarter 1 gives c = 0, s = 1, so (1, 0) maps to (0, 1)
        // with no floating-point residue.
        double c = Math.Round(Math.Cos(t)), s = Math.Round(Math.Sin(t));
        return (x * c - y * s, x * s + y * c);
    }

    /// <summary>The direction the runs run away along, and the direction the front
    /// faces.</summary>
    public (double X, double Y) AlongA => Map(1, 0);
    public (double X, double Y) IntoRoom => Map(0, 1);

    /// <summary>The counter's own outline, turned and set where the room puts it.</summary>
    public List<(double X, double Y)> Outline(KitchenSpec spec, double x, double y)
    {
        // A struct's this cannot be captured in a lambda, so it is copied into a local first.
        var turn = this;
        return KitchenGeometry.Outline(spec, spec.Depth + spec.TopOverhang)
            .Select(p => { var (ax, ay) = turn.Map(p.Item1, p.Item2); return (x + ax, y + ay); })
            .ToList();
    }
}
