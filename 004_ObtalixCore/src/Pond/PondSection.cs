/*
 * Builds the labels and cut lines for pond views, and reads the terrain metadata stored beside a
 * surface file. Levels formats the highest tier as a label that IsLevelOf can later recognise, and
 * NextName increments a trailing number. Sections takes the outline's vertex average and its
 * longest edge to get two perpendicular cut lines, each long enough to cover the outline plus
 * reach and Margin. Beside finds the .json file and passes its text to Parse, which treats missing
 * or wrongly typed fields as absent.
 */
using System.Globalization;
using System.Text;

namespace Obtalix.Core.Pond;

/// <summary>ท่อนหน้าตัดของบ่อ — ศูนย์กลาง, ทิศ (เวกเตอร์หนึ่งหน่วย), ครึ่งความยาว.</summary>
public readonly record struct PondSection(PondPoint Centre, PondPoint Direction, double HalfLength);

/// <summary>มุมมองของบ่อ — ชื่อระดับ, ชื่อบ่อ, และหน้าตัดยาว/หน้าตัดขวาง.</summary>
public static class PondViews
{
    /// <summary>พื้นที่ว่างรอบบ่อ (ม.) — ในหน้าต่าง ไม่สัมผัสขอบ.</summary>
    public const double Margin = 10;

    /// <summary>ระดับของบ่อ — ขั้นที่สูงสุด.</summary>
    public static IReadOnlyList<(string Name, double Level)> Levels(
        string pond, IReadOnlyList<PondTier> tiers)
    {
        // An empty tier list yields no level, so MaxBy is never called on an empty sequence.
        if (tiers.Count == 0)
            return [];
        var top = tiers.MaxBy(t => t.Level)!;
        // The interpolation uses the current culture; for example, pond "A" with tier "Top" at 3.5
        // gives "A Top +3.50".
        return [($"{pond} {top.Name} +{top.Level:0.00}", top.Level)];
    }

    /// <summary>ชื่อระดับของบ่อ — ขึ้นต้นด้วย "&lt;ชื่อบ่อ&gt; "
    /// แล้วตามด้วย "+ระดับ".</summary>
    public static bool IsLevelOf(string pond, string level) =>
        level.StartsWith(pond + " ", StringComparison.Ordinal)
        && level.LastIndexOf(" +", StringComparison.Ordinal) > pond.Length;

    /// <summary>"บ่อ 1" → "บ่อ 2" / "บ่อ" → "บ่อ 2".</summary>
    public static string NextName(string name)
    {
        // Trailing spaces are trimmed first, so "บ่อ 1 " still becomes "บ่อ 2".
        var s = name.TrimEnd();
        var i = s.Length;
        // Walks back over the trailing ASCII digits, so i ends at the first digit of the number.
        while (i > 0 && char.IsAsciiDigit(s[i - 1]))
            i--;
        // A name with no trailing digits, or digits too large for int, gets " 2" appended; "A007"
        // becomes "A8" because leading zeros are lost.
        if (i >= s.Length || !int.TryParse(s[i..], out var k))
            return s + " 2";
        return s[..i] + (k + 1);
    }

    /// <summary>ระดับผิวดินเดิม — จุดสูงสุด ปัดเป็น ซม.</summary>
    public static (string Name, double Level) GroundLevel(double highest) =>
        ($"ผิวดินเดิม สูงสุด +{highest:0.00}", Math.Round(highest, 2));

    /// <summary>ท่อนผ่ากลาง — กลางความยาว (สำหรับหน้าตัดยาว) และกลางความกว้าง
    /// (สำหรับหน้าตัดขวาง) — โครงภายนอก.</summary>
    public static (PondSection Length, PondSection Width) Sections(PondDesign pond, double reach)
    {
        var o = pond.Outline;
        // The centre is the mean of the vertices, not the area centroid.
        var cx = o.Average(p => p.X);
        var cy = o.Average(p => p.Y);
        // the longest edge: the pond's length axis, near enough
        var i = Enumerable.Range(0, o.Count).MaxBy(i => Length(o[i], o[(i + 1) % o.Count]));
        var a = o[i];
        var b = o[(i + 1) % o.Count];
        var len = Length(a, b);
        PondPoint dir = new((b.X - a.X) / len, (b.Y - a.Y) / len);
        // The direction rotated 90° counter-clockwise gives the cross-section axis.
        PondPoint across = new(-dir.Y, dir.X);
        PondPoint centre = new(cx, cy);
        // The half-length is the farthest vertex projection from the centre plus reach and Margin;
        // for example, a projection of 15 with reach 5 gives 15 + 5 + 10 = 30.
        double Reach(PondPoint d) =>
            o.Max(p => Math.Abs((p.X - cx) * d.X + (p.Y - cy) * d.Y)) + reach + Margin;
        return (new PondSection(centre, dir, Reach(dir)), new PondSection(centre, across, Reach(across)));
    }

    static double Length(PondPoint a, PondPoint b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
}

/// <summary>ข้อมูลกำกับของพื้นผิวสามมิติ — อ่านจากไฟล์ .json ข้างไฟล์พื้นผิว.</summary>
/// <param name="Offset">ระยะเลื่อน (ม.) ของพิกัดพื้นผิว.</param>
/// <param name="VerticalRmse">ความคลาดเคลื่อน RMSE ในแกนตั้ง (ม.).</param>
public sealed record TerrainInfo(
    bool GroundOnly,
    string Crs,
    double? VerticalRmse,
    string Method,
    int? Gcps,
    (double X, double Y, double Z) Offset)
{
    /// <summary>อ่าน .json ชื่อเดียวกันข้างไฟล์ — ไม่มีหรืออ่านไม่ได้ก็คืน null.</summary>
    public static TerrainInfo? Beside(string objPath)
    {
        try
        {
            // The path keeps the same directory and base name, with the extension swapped to
            // .json.
            var info = Path.ChangeExtension(objPath, ".json");
            return File.Exists(info) ? Parse(File.ReadAllText(info)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these I/O and path exceptions become null; any other exception propagates.
            return null;
        }
    }

    public static TerrainInfo? Parse(string text)
    {
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(text);
            var root = json.RootElement;
            // A root that is an array, string or number is rejected.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;
            // accuracy and offset are optional, and a non-object value is treated as absent.
            var acc = root.TryGetProperty("accuracy", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Object
                ? a : default(System.Text.Json.JsonElement?);
            var off = root.TryGetProperty("offset", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.Object
                ? o : default(System.Text.Json.JsonElement?);
            // Str returns "" when the property is missing or not a string; Num returns null when
            // it is missing or not a number.
            string Str(System.Text.Json.JsonElement h, string name) =>
                h.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                    ? v.GetString() ?? "" : "";
            double? Num(System.Text.Json.JsonElement h, string name) =>
                h.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? v.GetDouble() : null;
            // The classification match ignores case, gcp_count is truncated by the cast (7.9
            // becomes 7), and missing offset parts default to 0.
            return new TerrainInfo(
                Str(root, "classification").Equals("ground-only", StringComparison.OrdinalIgnoreCase),
                Str(root, "crs"),
                acc is { } ac ? Num(ac, "vertical_rmse_m") : null,
                acc is { } ac2 ? Str(ac2, "method") : "",
                acc is { } ac3 && Num(ac3, "gcp_count") is { } g ? (int)g : null,
                off is { } of
                    ? (Num(of, "x") ?? 0, Num(of, "y") ?? 0, Num(of, "z") ?? 0)
                    : (0.0, 0.0, 0.0));
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON gives null, the same result as a missing file.
            return null;
        }
    }

    /// <summary>คำบรรยายสั้น — "ground-only" และ RMSE (ถ้ามี) คั่นด้วย " · ".</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (GroundOnly)
            parts.Add("ground-only");
        // With Method "m", Gcps 8 and RMSE 0.0123, this adds "RMSE ±0.012 ม. (m 8 จุด)"; Gcps
        // appears only when Method is not empty.
        if (VerticalRmse is { } v)
            parts.Add("RMSE ±" + v.ToString("0.000", CultureInfo.InvariantCulture) + " ม."
                + (Method.Length > 0 ? " (" + Method + (Gcps is { } g ? $" {g} จุด" : "") + ")" : ""));
        // Returns an empty string when the surface is not ground-only and has no RMSE.
        return string.Join(" · ", parts);
    }

    /// <summary>ระยะห่างจุด — ไม่น้อยกว่าที่ต้องการ และไม่ให้จำนวนจุดบนพื้นที่เกิน cap.</summary>
    public static double Spacing(double wanted, double area, int cap) =>
        Math.Max(wanted, Math.Sqrt(area / cap));
}

/// <summary>ภาพ atlas สีของพื้นผิว.</summary>
public sealed record TerrainAtlas(int Width, int Height, byte[] Pixels);

/// <summary>ภาพ ortho + world file สำหรับพิกัด.</summary>
public sealed record TerrainOrthoPhoto(int Width, int Height, byte[] Pixels, WorldFile World);
