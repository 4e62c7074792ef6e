/*
 * Defines the block kinds each structural work uses on a detail sheet, the ascending 1:n scale
 * lists tried for each block, the frame and grid rules that keep blocks aligned, starter
 * templates, and JSON storage of named layouts in a folder. Kinds and KindOf supply default scales
 * that LadderFrom and StepsOf turn into scale lists, which Next walks one step at a time. Area
 * finds the drawable frame from title block lines, and Template and OnGrid place and align DlBlock
 * rectangles inside it. Layouts are stored one file per work and name beside a defaults.json
 * mapping each work to a default layout name, which Delete and SetDefault rewrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>งานโครงสร้าง — ดู Kinds</summary>
public enum DlWork
{
    Footing,
    Beam,
    Column,
    Slab,
    Stair,
}
public static class DetailLayout
{
    #region งาน

    /// <summary>
    /// Stair and any other value fall to the last branch.
    /// </summary>
    public static string WorkName(DlWork work) => work switch
    {
        DlWork.Footing => "ฐานราก",
        DlWork.Column => "เสา",
        DlWork.Beam => "คาน",
        DlWork.Slab => "พื้น",
        _ => "บันได",
    };

    /// <summary>
    /// Frame margin used when no title block lines or area are given.
    /// </summary>
    public const double Border = 15;

    /// <summary>
    /// Kind keys stored in DlBlock.Kind; the column elevation also uses the elevation key, and
    /// ColumnSheet looks blocks up by these same strings.
    /// </summary>
    public const string BeamElevation = "elevation";

    public const string BeamEnd = "section-end";

    public const string BeamMid = "section-mid";

    public const string BeamCon = "section-con";

    public const string Iso = "iso";

    public const string Schedule = "schedule";

    public const string Note = "note";

    public const string Plan = "plan";

    public const string Section = "section";

    public const string LongSection = "section-long";

    public const string Shape = "shape";

    /// <summary>ชนิด layout ของแต่ละงาน — ดู DecideExtent</summary>
    public static IReadOnlyList<DlKind> Kinds(DlWork work) => work switch
    {
        DlWork.Beam =>
        [
            new(BeamElevation, "รูปด้าน + Bending Detail", 25),
            new(BeamEnd, "End Section (ช่วงหัวเสา)", 20),
            new(BeamMid, "Mid Section (ช่วงกลางคาน)", 20),
            new(BeamCon, "Continuous (ช่วงต่อเนื่อง)", 20),
            new(Iso, "3D", 40),
            new(Schedule, "Rebar Schedule", 0),
            new(Note, "หมายเหตุ / Cover", 0),
        ],
        DlWork.Footing =>
        [
            new(Plan, "แปลนขยาย", 25),
            new(LongSection, "รูปตัดตามยาว A-A", 25),
            new(Section, "รูปตัดตามขวาง B-B", 25),
            new(Iso, "3D", 25),
            new(Schedule, "Rebar Schedule", 0),
            new(Shape, "Rebar Shape", 25),
            new(Note, "หมายเหตุ / Cover", 0),
        ],
        DlWork.Column =>
        [
            new(BeamElevation, "รูปด้านเสา", 50),
            new(Section, "รูปตัดเสา", 20),
            new(Iso, "3D", 50),
            new(Schedule, "Rebar Schedule", 0),
            new(Note, "หมายเหตุ / Cover", 0),
        ],
        DlWork.Slab =>
        [
            new(Plan, "แปลนเหล็กพื้น", 50),
            new(Section, "รูปตัดพื้น", 20),
            new(Schedule, "Rebar Schedule", 0),
            new(Note, "หมายเหตุ / Cover", 0),
        ],
        _ =>
        [
            new(Section, "รูปตัดบันได", 25),
            new(Plan, "แปลนบันได", 50),
            new(Schedule, "Rebar Schedule", 0),
            new(Note, "หมายเหตุ / Cover", 0),
        ],
    };

    /// <summary>รูปแบบ Revit ของบล็อกนี้ (เลือกอันแรกที่มี)</summary>
    public static IReadOnlyList<string> ViewTypesOf(string kind) => kind switch
    {
        BeamElevation or BeamEnd or BeamMid or BeamCon or Section or LongSection =>
            ["Section", "Elevation", "Detail"],
        Iso => ["ThreeD"],
        Plan => ["FloorPlan", "EngineeringPlan", "CeilingPlan"],
        Schedule => ["Schedule"],
        _ => [],
    };

    /// <summary>
    /// An unknown key yields a kind named after itself with scale 0, which LadderFrom turns into an
    /// empty list, as it does for Schedule and Note.
    /// </summary>
    public static DlKind KindOf(DlWork work, string key) =>
        Kinds(work).FirstOrDefault(k => k.Key == key) ?? new DlKind(key, key, 0);

    #endregion
    #region ระยะ

    /// <summary>อัตราส่วนให้เลือก เรียงเล็ก → ใหญ่</summary>
    public static readonly IReadOnlyList<int> Ladder =
        [10, 20, 25, 40, 50, 75, 100, 150, 200];

    /// <summary>ลำดับอัตราส่วนของบล็อก — เริ่มที่อัตรา user เลือก แล้วเป็นขั้นถัดไป
    /// ฝั่งเล็ก (ใหญ่ขึ้น) — ไม่ใส่อัตราเล็กกว่าของ user</summary>
    public static IReadOnlyList<int> LadderFrom(int scale) =>
        scale > 0
            ? new[] { scale }.Concat(Ladder.Where(s => s > scale)).Take(5).ToList()
            : [];

    /// <summary>ลำดับ 1:m ของบล็อกนี้: ของบล็อกเอง ไม่งั้นมองรอบค่าที่ type กำหนด
    /// เรียงเล็ก → ใหญ่</summary>
    public static IReadOnlyList<int> StepsOf(DlWork work, DlBlock block)
    {
        // Explicit steps are sorted but not deduplicated; without them the block's own Scale wins
        // over the kind default. Example: a Beam iso block with Scale 0 uses 40 and gives 40, 50,
        // 75, 100, 150.
        var steps = block.Steps;
        return steps is { Count: > 0 }
            ? steps.OrderBy(s => s).ToList()
            : LadderFrom(block.Scale > 0 ? block.Scale : KindOf(work, block.Kind).Scale);
    }

    /// <summary>อัตราถัดไปในลำดับ หรือ null เมื่อถึงค่าสูงสุด</summary>
    /// <param name="steps">เรียงเล็ก → ใหญ่</param>
    public static int? Next(IReadOnlyList<int> steps, int current) =>
        steps.Where(s => s > current).Select(s => (int?)s).FirstOrDefault();

    /// <summary>text ตัวเลขคั่นด้วย , หรือ 1:25 → ลิสต์เรียง ไม่เอา 0/ติดลบ/ซ้ำ</summary>
    public static IReadOnlyList<int> ParseSteps(string text) =>
        [.. text.Split([',', ' ', ';', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Replace("1:", "", StringComparison.Ordinal))
            .Select(t => int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0)
            .Where(v => v > 0).Distinct().OrderBy(v => v)];

    /// <summary>
    /// Writes the comma-separated form that ParseSteps reads back, e.g. 25 and 50 become "25, 50".
    /// </summary>
    public static string StepsText(IReadOnlyList<int> steps) =>
        string.Join(", ", steps);

    /// <summary>ปัดค่าลง grid — 0 = ไม่บังคับ</summary>
    public static double Snap(double value, double grid) =>
        grid <= 0 ? value : Math.Round(value / grid) * grid;

    /// <summary>พื้นที่ภายในกรอบ: เส้นตั้ง/นอนที่ใกล้กึ่งกลาง page ที่สุด ไม่พบใช้ Border</summary>
    public static DlArea Area(double w, double h,
        IReadOnlyList<(double x1, double y1, double x2, double y2)> lines)
    {
        // A vertical line must drift under 0.5 sideways and span at least half the page height, so
        // short ticks and text strokes are ignored; horizontals follow the same rule.
        var xs = lines
            .Where(l => Math.Abs(l.x1 - l.x2) < 0.5 && Math.Abs(l.y1 - l.y2) >= h * 0.5)
            .Select(l => l.x1).ToList();
        var ys = lines
            .Where(l => Math.Abs(l.y1 - l.y2) < 0.5 && Math.Abs(l.x1 - l.x2) >= w * 0.5)
            .Select(l => l.y1).ToList();
        // below takes the nearest line more than 1 unit under the centre, above the nearest one
        // past it. Example: w 420 with verticals at 20, 210 and 400 gives X0 20 and X1 400, the
        // line at 210 lying within 1 of the centre.
        double below(List<double> at, double mid, double fallback) =>
            at.Where(v => v < mid - 1).DefaultIfEmpty(fallback).Max();
        double above(List<double> at, double mid, double fallback) =>
            at.Where(v => v > mid + 1).DefaultIfEmpty(fallback).Min();
        // Each side without a line falls back on its own to the 15 margin.
        return new(below(xs, w / 2, Border), below(ys, h / 2, Border),
            above(xs, w / 2, w - Border), above(ys, h / 2, h - Border));
    }

    public static IReadOnlyList<DlBlock> OnGrid(IReadOnlyList<DlBlock> blocks,
        double grid, double w, double h, DlArea? area = null)
    {
        // A grid of 0 or less returns the input list unchanged.
        if (grid <= 0) return blocks;
        if (area is null)
            return blocks.Select(b =>
            {
                // Snap uses Math.Round's half-to-even rule, so with grid 10 a value of 25 becomes
                // 20 and 35 becomes 40.
                var x = Snap(b.X, grid);
                var y = Snap(b.Y, grid);
                // Snapping both edges can collapse a block to nothing; right and top are kept at
                // least one cell past the snapped origin.
                var r = Math.Max(Snap(b.Right, grid), x + grid);
                var t = Math.Max(Snap(b.Top, grid), y + grid);
                return b with { X = x, Y = y, W = r - x, H = t - y };
            }).ToList();
        // The area is pulled inward to whole grid lines, the 1e-9 tolerance absorbing floating
        // error at exact multiples; X0 22 and X1 398 with grid 10 give 30 and 390.
        var x0 = Math.Ceiling(area.Value.X0 / grid - 1e-9) * grid;
        var x1 = Math.Floor(area.Value.X1 / grid + 1e-9) * grid;
        var y0 = Math.Ceiling(area.Value.Y0 / grid - 1e-9) * grid;
        var y1 = Math.Floor(area.Value.Y1 / grid + 1e-9) * grid;
        // An area too small for one cell falls back to the whole sheet from 0, cut down to the
        // grid.
        if (x1 - x0 < grid || y1 - y0 < grid)
        {
            x0 = 0; y0 = 0;
            x1 = Math.Floor(w / grid) * grid;
            y1 = Math.Floor(h / grid) * grid;
        }
        return blocks.Select(b =>
        {
            // x stops one cell before x1, so the right-edge range x + grid to x1 is never
            // inverted. Example: X 384, W 30 snaps to 380, right 414 becomes 410 then 390, giving
            // W 10.
            var x = Math.Clamp(Snap(b.X, grid), x0, x1 - grid);
            var r = Math.Clamp(Snap(b.Right, grid), x + grid, x1);
            var y = Math.Clamp(Snap(b.Y, grid), y0, y1 - grid);
            var t = Math.Clamp(Snap(b.Top, grid), y + grid, y1);
            return b with { X = x, Y = y, W = r - x, H = t - y };
        }).ToList();
    }

    /// <summary>
    /// Frame rectangle given by its low corner (X0, Y0) and high corner (X1, Y1).
    /// </summary>
    public readonly record struct DlArea(double X0, double Y0, double X1, double Y1)
    {
        public double W => X1 - X0;

        public double H => Y1 - Y0;
    }

    /// <summary>กริด (mm) ของ layout ให้เลือก</summary>
    public static readonly IReadOnlyList<double> GridSteps = [10, 50, 100];

    /// <summary>template ของ layout ใหม่: บล็อกทุกชนิดของงาน เรียงจากบนลงล่าง</summary>
    public static IReadOnlyList<DlBlock> Template(DlWork work, string template,
        double w, double h, DlArea? area = null)
    {
        // Without an area the region is the sheet minus the 15 border; a given area is inset a
        // further 5 on every side. Positions passed to Block are relative to (bx, by).
        var a = area ?? new DlArea(Border, Border, w - Border, h - Border);
        var bx = a.X0 + (area is null ? 0 : 5);
        var by = a.Y0 + (area is null ? 0 : 5);
        var aw = a.W - (area is null ? 0 : 10);
        var ah = a.H - (area is null ? 0 : 10);
        var w2 = aw;
        var h2 = ah;
        // Note never gets a block in any template.
        var bkinds = Kinds(work).Where(k => k.Key != Note).ToList();
        DlBlock Block(string kind, double x, double y, double bw, double bh) =>
            new(kind, Math.Round(bx + x, 1), Math.Round(by + y, 1),
                Math.Round(bw, 1), Math.Round(bh, 1));
        switch (template)
        {
            case "empty": return [];
            // The first kind takes the upper 55% from y 0.45 of the height, and the other kinds
            // share the lower band in equal-width columns.
            case "elevation-table":
            {
                var mid = bkinds.Skip(1).ToList();

                return
                [
                    Block(bkinds[0].Key, 0, h2 * 0.45, w2, h2 * 0.55),
                    .. Enumerable.Range(0, mid.Count).Select(i =>
                        Block(mid[i].Key, w2 * i / mid.Count, 0, w2 / mid.Count, h2 * 0.45))
                ];
            }
            // The first kind takes the left 62% at full height; the others stack in the right 38%,
            // the first of them at the high-Y end.
            case "left-right":
            {
                var rest = bkinds.Skip(1).ToList();

                return
                [
                    Block(bkinds[0].Key, 0, 0, w2 * 0.62, h2),
                    .. Enumerable.Range(0, rest.Count).Select(i =>
                        Block(rest[i].Key, w2 * 0.62, h2 - h2 * (i + 1) / rest.Count,
                            w2 * 0.38, h2 / rest.Count))
                ];
            }
        }
        // Any other template name, standard included, reaches here. Beams get three bands:
        // elevation on the top 48%, the three sections across the middle 22%, and 3D plus schedule
        // on the bottom 30%.
        if (work == DlWork.Beam)
        {
            var sk = h2 * 0.22;
            var rk = h2 * 0.48;
            var tk = h2 - rk - sk;
            return
            [
                Block(BeamElevation, 0, tk + sk, w2, rk),
                Block(BeamEnd,       0, tk,       w2 / 3, sk),
                Block(BeamMid,       w2 / 3, tk,  w2 / 3, sk),
                Block(BeamCon,       2 * w2 / 3, tk, w2 / 3, sk),
                Block(Iso,           0, 0,        w2 * 0.55, tk),
                Block(Schedule,      w2 * 0.55, 0, w2 * (1 - 0.55), tk),
            ];
        }
        // อื่น: 3 คอลัมน์ แถวใหม่ลงล่าง
        const int tcols = 3;
        // Other works fill three columns left to right, row 0 at the high-Y end. Example: Column
        // has four kinds besides Note, so rows is 2 and the schedule (i 3) lands at column 0, row
        // 1, y 0.
        var result = new List<DlBlock>();
        for (var i = 0; i < bkinds.Count; i++)
        {
            var col = i % tcols;
            var row = i / tcols;
            var rows = (int)Math.Ceiling(bkinds.Count / (double)tcols);
            result.Add(Block(bkinds[i].Key, w2 * col / tcols,
                h2 - (h2 * (row + 1) / rows), w2 / tcols, h2 / rows));
        }
        return result;
    }

    /// <summary>
    /// New layouts start from the standard template.
    /// </summary>
    public static DlLayout New(DlWork work, string name, string titleBlock,
        double w, double h, double grid = 10, DlArea? area = null) =>
        new(work, name, titleBlock, w, h, grid, Template(work, "standard", w, h, area));

    /// <summary>
    /// standard matches none of Template's cases and so takes the per-work default arrangement.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Name)> Templates =
    [
        ("standard", "มาตรฐาน"),
        ("elevation-table", "รูปด้าน+ตาราง"),
        ("left-right", "ซ้าย-ขวา"),
        ("empty", "ว่าง"),
    ];

    #endregion
    #region JSON + library

    /// <summary>
    /// Enums are written by name and Thai text stays unescaped; layouts and the defaults file share
    /// these settings.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>โฟลเดอร์ preset ใน library — ไม่มี library ใช้ AppData</summary>
    public static string Folder(string libraryRoot) =>
        string.IsNullOrWhiteSpace(libraryRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OBTALIX", "Revit", "layout")
            : Path.Combine(libraryRoot, "Layout");

    public static string ToJson(DlLayout layout) =>
        JsonSerializer.Serialize(layout, Options);

    /// <summary>
    /// Blank text or malformed JSON gives null instead of throwing, which lets Load skip bad files.
    /// </summary>
    public static DlLayout? Parse(string json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<DlLayout>(json, Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>ชื่อไฟล์ใน library — แทนตัวต้องห้ามด้วย _</summary>
    public static string FileName(DlLayout layout)
    {
        // Invalid file name characters become _, so a Beam layout named B1/2 is stored as
        // beam-B1_2.json, and a name left blank after trimming becomes layout.
        var bad = Path.GetInvalidFileNameChars();
        var name = new string(layout.Name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        return layout.Work.ToString().ToLowerInvariant() + "-" + (name.Length == 0 ? "layout" : name) + ".json";
    }

    public static IReadOnlyList<DlLayout> Load(string folder)
    {
        // A missing folder is an empty library, not an error.
        if (!Directory.Exists(folder)) return [];
        var found = new List<DlLayout>();
        foreach (var file in Directory.GetFiles(folder, "*.json"))
        {
            // defaults.json ไม่ใช่ layout
            if (Path.GetFileName(file).Equals(DefaultsFile, StringComparison.OrdinalIgnoreCase)) continue;
            // Unreadable or unparsable files are skipped so one bad preset does not hide the rest.
            try
            {
                var layout = Parse(File.ReadAllText(file));
                if (layout is not null) found.Add(layout);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Sorted by the enum order of Work, then by name in the current culture.
        return [.. found.OrderBy(l => l.Work).ThenBy(l => l.Name, StringComparer.CurrentCulture)];
    }

    public static void Save(string folder, DlLayout layout)
    {
        // Creates the folder on first save; a file with the same derived name is replaced.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, FileName(layout)), ToJson(layout));
    }

    /// <summary>ลบ layout — หลุด default ไปด้วยถ้าอันนี้เป็น default</summary>
    public static void Delete(string folder, DlLayout layout)
    {
        var path = Path.Combine(folder, FileName(layout));
        if (File.Exists(path)) File.Delete(path);
        // The default entry is dropped, and defaults.json rewritten, only when it names this
        // layout.
        var defaults = Defaults(folder).ToDictionary(p => p.Key, p => p.Value);
        if (defaults.TryGetValue(layout.Work, out var name) && name == layout.Name
            && defaults.Remove(layout.Work))
            File.WriteAllText(Path.Combine(folder, DefaultsFile),
                JsonSerializer.Serialize(defaults, Options));
    }

    /// <summary>
    /// Lives in the layout folder, is skipped by Load and maps each work to one layout name.
    /// </summary>
    const string DefaultsFile = "defaults.json";

    public static IReadOnlyDictionary<DlWork, string> Defaults(string folder)
    {
        var path = Path.Combine(folder, DefaultsFile);
        // A missing, unreadable or malformed defaults file reads as an empty map.
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<DlWork, string>>(File.ReadAllText(path), Options)
                    ?? new Dictionary<DlWork, string>()
                : new Dictionary<DlWork, string>();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return new Dictionary<DlWork, string>();
        }
    }

    public static void SetDefault(string folder, DlWork work, string name)
    {
        // Rewrites the whole map: this work's earlier default is replaced and the other works'
        // entries are kept.
        var map = Defaults(folder).ToDictionary(p => p.Key, p => p.Value);
        map[work] = name;
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, DefaultsFile), JsonSerializer.Serialize(map, Options));
    }

    public static DlLayout? DefaultOf(string folder, DlWork work)
    {
        // Matches Work and Name over every loaded file; null when no default is set or that layout
        // no longer loads.
        if (!Defaults(folder).TryGetValue(work, out var name)) return null;
        return Load(folder).FirstOrDefault(l => l.Work == work && l.Name == name);
    }

    /// <summary>
    /// Invariant culture keeps a dot separator and at most one decimal: 10 gives "10", 12.5 gives
    /// "12.5".
    /// </summary>
    public static string GridText(double grid) =>
        grid.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}

#endregion
