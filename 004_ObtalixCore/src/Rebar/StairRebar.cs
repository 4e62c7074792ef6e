/*
 * Holds stair rebar data: settings find types by mark and give the next ST number (ST1, ST3 and a
 * non-numeric mark give ST4), a bar set derives its per-bar length and bar count, and a plan
 * bundles sets with notes. For non-across sets, a run of 1000 at spacing 200 gives ceil(5 − 1e-6)
 * + 1 = 6 bars, and the 1e-6 keeps exact multiples from rounding up.
 */
namespace Obtalix.Core.Rebar;

/// <summary>配筋表・注記の既定値。</summary>
public sealed record StairRebarSettings(IReadOnlyList<StType> Types, string? Cover = null)
{
    /// <summary>
    /// Uses exact string equality on Mark, so the first of any duplicate marks wins.
    /// </summary>
    public StType? Of(string mark) => Types.FirstOrDefault(t => t.Mark == mark);

    /// <summary>既存の最大 <c>ST{n}</c> の次番（無ければ ST1）。</summary>
    public string NewMark() => "ST" + (Types.Select(t => t.Mark.StartsWith("ST", StringComparison.Ordinal)
        && int.TryParse(t.Mark[2..], out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1);
}

/// <summary>階段筋の解析結果：同種の筋を<b>筋の方向（アクロス）・径・間隔</b>で 1 組にしたもの。
/// <see cref="Path"/> は筋の配置を表す (U, Z) の折れ線。</summary>
public sealed record StSet(
    string Part, int No, string Mark, string Role, FtBar Bar, bool Across,
    IReadOnlyList<StPt> Path, double V0, double V1, double Spacing, int Count,
    double HookStart = 0.0, double HookEnd = 0.0)
{
    /// <summary>連番。</summary>
    public int Step { get; init; }

    /// <summary>閉筋か。</summary>
    public bool Closed { get; init; }

    /// <summary>入り位置（始端）。</summary>
    public StPt InStart { get; init; }

    /// <summary>入り位置（終端）。</summary>
    public StPt InEnd { get; init; }

    /// <summary>1 本あたりの長さ：アクロス筋＝V1−V0。他＝<see cref="Path"/> の折れ線の長さ。</summary>
    public double Length
    {
        get
        {
            // Across bars run straight from V0 to V1 and ignore Path, so V0=100 and V1=1300 give
            // 1200.
            if (Across)
                return V1 - V0;
            // Sums the straight segment lengths between consecutive (U, Z) points, so (0,0),
            // (300,400), (300,1000) gives 500+600=1100, and a path with fewer than two points
            // gives 0.
            return Path.Zip(Path.Skip(1), (a, b) => Math.Sqrt((b.U - a.U) * (b.U - a.U) + (b.Z - a.Z) * (b.Z - a.Z))).Sum();
        }
    }

    /// <summary>本数（間隔≦0 で 1 本。アクロス筋＝<see cref="Count"/>）。</summary>
    public int Bars => !Across ? Spacing <= 0 ? 1 : (int)Math.Ceiling(Math.Max(0.0, V1 - V0) / Spacing - 1e-6) + 1 : Count;
}

/// <summary>階段筋の展開結果。</summary>
public sealed record StPlan(IReadOnlyList<StSet> Sets, IReadOnlyList<string> Notes);
