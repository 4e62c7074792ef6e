namespace Obtalix.Core.Rebar;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One slab rebar type: its mesh, corner, opening and cantilever layers and where the
/// top meshes run. Display name = <see cref="SbType.Mark"/>.</summary>
public sealed record SbType
{
    /// <summary>Create a type from all its fields.</summary>
    public SbType(string Mark, SbKind Kind,
                  SbLayer BottomShort, SbLayer BottomLong, SbLayer TopOver,
                  double Reach, SbLayer TopDist, bool TopMesh, SbLayer TopShort,
                  SbLayer TopLong, SbLayer Corner, int CornerCount,
                  SbLayer Opening, int OpeningCount, bool TopBent = false,
                  double Ld = 300, bool UseOffset = false, double Offset = 100,
                  SbWire? BottomWire = null, SbWire? TopWire = null,
                  SbLayer? CantOver = null, SbLayer? CantDist = null,
                  double CantReach = 0.25,
                  SbLevel MeshLevel = SbLevel.Middle,
                  SbTie? Ties = null, double CrossLength = 1000)
    {
        // The constructor only copies its arguments: no range or null check is made, so a null
        // mark, a negative spacing or a reach outside 0..1 is stored as given.
        this.Mark = Mark;
        this.Kind = Kind;
        this.BottomShort = BottomShort;
        this.BottomLong = BottomLong;
        this.TopOver = TopOver;
        this.Reach = Reach;
        this.TopDist = TopDist;
        this.TopMesh = TopMesh;
        this.TopShort = TopShort;
        this.TopLong = TopLong;
        this.Corner = Corner;
        this.CornerCount = CornerCount;
        this.Opening = Opening;
        this.OpeningCount = OpeningCount;
        this.TopBent = TopBent;
        // The optional values default to a 300 mm lap, a 100 mm offset that only counts when
        // UseOffset is true, a cantilever reach of 0.25 and a 1000 mm cross length.
        this.Ld = Ld;
        this.UseOffset = UseOffset;
        this.Offset = Offset;
        // A null wire means that wire layer is not placed, and null cant layers make AddOver and
        // AddDist fall back to their fixed layers.
        this.BottomWire = BottomWire;
        this.TopWire = TopWire;
        this.CantOver = CantOver;
        this.CantDist = CantDist;
        this.CantReach = CantReach;
        this.MeshLevel = MeshLevel;
        // A null tie option is kept as null here; TieOf builds the unplaced tie set each time it
        // is read.
        this.Ties = Ties;
        this.CrossLength = CrossLength;
    }

    /// <summary>The default setting of a type: both bottom meshes on, the top over and dist
    /// layers only on a cantilever, everything else off.</summary>
    public static SbType Default(string mark, SbKind kind)
    {
        // One bar is shared by every layer below, so the default type uses the same bar grade and
        // size throughout.
        var h = new FtBar("RB", 6);
        bool cant = kind == SbKind.Cantilever;
        // Only the cantilever kind turns on the top over and dist layers and takes a full-width
        // reach of 1.0; every other kind starts with both off at a reach of 0.25.
        return new SbType(
            mark, kind,
            new SbLayer(On: true, Bar: h, Spacing: 200, HookStart: 0, HookEnd: 0, ByCount: false, Count: 0),
            new SbLayer(On: true, Bar: h, Spacing: 200, HookStart: 0, HookEnd: 0, ByCount: false, Count: 0),
            new SbLayer(On: cant, Bar: h, Spacing: 200, HookStart: 0, HookEnd: 0, ByCount: false, Count: 0),
            cant ? 1.0 : 0.25,
            new SbLayer(On: cant, Bar: h, Spacing: 200, HookStart: 0, HookEnd: 0, ByCount: false, Count: 0),
            false,
            new SbLayer(On: false, Bar: h, Spacing: 200, HookStart: 0, HookEnd: 0, ByCount: false, Count: 0),
            new SbLayer(On: false, Bar: h, Spacing: 200, HookStart: 0, HookEnd: 0, ByCount: false, Count: 0),
            new SbLayer(On: false, Bar: h, Spacing: 0, HookStart: 0, HookEnd: 0, ByCount: false, Count: 0),
            2,
            new SbLayer(On: false, Bar: h, Spacing: 0, HookStart: 0, HookEnd: 0, ByCount: false, Count: 0),
            2,
            BottomWire: null, TopWire: null,
            TopBent: false,
            MeshLevel: SbLevel.Middle);
    }

    /// <summary>The designer's mark (e.g. "S1").</summary>
    public string Mark { get; init; }

    /// <summary>Placement kind of the slab.</summary>
    public SbKind Kind { get; init; }

    /// <summary>Field 1-1..5-1 — ปกติ ช่วงสั้น (short legs along the Span line; both faces'
    /// companion of the top-short leg).</summary>
    public SbLayer BottomShort { get; init; }

    /// <summary>Field 2-1..5-2 — ปกติ ช่วงยาว (bottom long legs along the Length line).</summary>
    public SbLayer BottomLong { get; init; }

    /// <summary>Field 6 — ปกติ ระยะแขนอัก (main longest legs with the cranked end; placed over
    /// the support strips and cant in on the reach fraction).</summary>
    public SbLayer TopOver { get; init; }

    /// <summary>Support-strip reach from the support line, as a fraction of the slab width
    /// (default 25%).</summary>
    public double Reach { get; init; }

    /// <summary>Field 7 — ปกติ ไม่อัก (main uncranked legs between the strips).</summary>
    public SbLayer TopDist { get; init; }

    /// <summary>Field 8/8-1 — บนเพิ่ม: whether the extra top mesh is placed.</summary>
    public bool TopMesh { get; init; }

    /// <summary>Field 9 — บนเพิ่ม ช่วงสั้น (the extra mesh's short legs).</summary>
    public SbLayer TopShort { get; init; }

    /// <summary>Field 10 — บนเพิ่ม ช่วงยาว (the extra mesh's long legs).</summary>
    public SbLayer TopLong { get; init; }

    /// <summary>Fields 11/12 — extra bar for the corner fit (spacing 0 = off).</summary>
    public SbLayer Corner { get; init; }

    /// <summary>Field 12-1 — bars added at each corner fit (default 2).</summary>
    public int CornerCount { get; init; }

    /// <summary>Fields 13/14 — extra bars around each opening (spacing 0 = off).</summary>
    public SbLayer Opening { get; init; }

    /// <summary>Field 14-1 — bars added per opening (default 2).</summary>
    public int OpeningCount { get; init; }

    /// <summary>Field 15 — top mesh strips bent (default No).</summary>
    public bool TopBent { get; init; }

    /// <summary>Field 16 — the lap fit, mm (default 300).</summary>
    public double Ld { get; init; }

    /// <summary>Field 17 — Yes: corners fit by the end-offset rule (default No).</summary>
    public bool UseOffset { get; init; }

    /// <summary>Field 18 — end setback for the offset fit, mm (default 100).</summary>
    public double Offset { get; init; }

    /// <summary>Field 19/19-1 — bottom wire bars (on when set).</summary>
    public SbWire? BottomWire { get; init; }

    /// <summary>Field 20/20-1 — top wire bars (on when set).</summary>
    public SbWire? TopWire { get; init; }

    /// <summary>Cant-row field 6a — the cantilever's TOP over bars.</summary>
    public SbLayer? CantOver { get; init; }

    /// <summary>Cant-row field 6b — the cantilever's TOP dist legs.</summary>
    public SbLayer? CantDist { get; init; }

    /// <summary>Cant-row field 7 — the cantilever's own support-strip reach fraction (default 0.25).</summary>
    public double CantReach { get; init; }

    /// <summary>Field 21 — which level the meshes belong to (default Middle).</summary>
    public SbLevel MeshLevel { get; init; }

    /// <summary>Dimension-tie option — null = the machine's defaults;
    /// see <see cref="TieOf"/>.</summary>
    public SbTie? Ties { get; init; }

    /// <summary>Cross length, mm (default 1000).</summary>
    public double CrossLength { get; init; }

    /// <summary>The effective tie option (unplaced at the machine's defaults when unset).</summary>
    public SbTie TieOf => Ties ?? new SbTie(false, new FtBar("RB", 9), 200, 300, 300, true, 0, 0, false, 5);

    /// <summary>The additional over layer: the main top over, or on a cantilever its own cant
    /// over (off when unset).</summary>
    public SbLayer AddOver => Kind == SbKind.Cantilever ? (CantOver ?? AddOverOff) : TopOver;

    /// <summary>The additional dist layer: the main top dist, or on a cantilever its own cant dist.</summary>
    public SbLayer AddDist => Kind == SbKind.Cantilever ? (CantDist ?? AddDistOff) : TopDist;

    /// <summary>The additional reach: the main reach, or on a cantilever its own cant reach.</summary>
    public double AddReach => Kind == SbKind.Cantilever ? CantReach : Reach;

    /// <summary>A copy with the additional layers and reach replaced (the cant ones on a cantilever,
    /// else the main top ones).</summary>
    public SbType WithAdditional(SbLayer over, SbLayer dist, double reach) => Kind == SbKind.Cantilever
        ? this with { CantOver = over, CantDist = dist, CantReach = reach }
        : this with { TopOver = over, TopDist = dist, Reach = reach };

    /// <summary>The additional over layer of a cantilever without its own (off).</summary>
    private static readonly SbLayer AddOverOff = new(
        false, new FtBar("RB", 6), 200, 0, 0, false, 0);

    /// <summary>The additional dist layer of a cantilever without its own.</summary>
    private static readonly SbLayer AddDistOff = new(
        true, new FtBar("RB", 6), 200, 0, 0, false, 0);

    /// <summary>Label of a support-strip reach: "S" for the full width, else "S/n".</summary>
    public static string ReachName(double fraction)
        => fraction >= 0.98 ? "S" : $"S/{1 / Math.Max(1e-6, fraction):0.#}";

    /// <summary>Thai label of a placement kind (report sheets).</summary>
    public static string KindName(SbKind kind) => kind switch
    {
        SbKind.OnGround   => "พื้นบนดิน",
        SbKind.Topping    => "พื้นทับหน้า",
        SbKind.Cantilever => "พื้นยื่น",
        _                 => "พื้นบนคาน",
    };

    /// <summary>English label of a placement kind (report sheets).</summary>
    public static string KindEnglish(SbKind kind) => kind switch
    {
        SbKind.OnGround   => "Slab on Ground",
        SbKind.Topping    => "Topping Slab",
        SbKind.Cantilever => "Cantilever Slab",
        _                 => "Slab on Beam",
    };
}

/// <summary>
/// The register of slab rebar types in a document; each type is identified by its mark.
/// </summary>
public sealed record SlabRebarSettings
{
    /// <summary>The default register: one slab-on-beams type "S1".</summary>
    public static SlabRebarSettings Default { get; } = new(new[] { SbType.Default("S1", SbKind.OnBeams) });

    /// <summary>Create the register; each design's <see cref="SbType.Mark"/> is its identity.</summary>
    public SlabRebarSettings(IReadOnlyList<SbType> Types, string? CoverTop = null, string? CoverBottom = null)
    {
        // The list is stored by reference, so Of and NewMark see any later change made through a
        // mutable list that was passed in.
        this.Types = Types;
        // The covers are kept as raw text and never parsed here; null means no cover is set.
        this.CoverTop = CoverTop;
        this.CoverBottom = CoverBottom;
    }

    /// <summary>Every type in the document.</summary>
    public IReadOnlyList<SbType> Types { get; init; }

    /// <summary>Optional top cover.</summary>
    public string? CoverTop { get; init; }

    /// <summary>Optional bottom cover.</summary>
    public string? CoverBottom { get; init; }

    /// <summary>The type named by a designer's mark (null when not a type's mark).</summary>
    public SbType? Of(string mark) => Types.FirstOrDefault(t => t.Mark == mark);

    /// <summary>The next free mark for a new type: S + (1 + the highest number used, min 1).</summary>
    public string NewMark() =>
        "S" + (Types.Select(t => t.Mark.StartsWith('S') && int.TryParse(t.Mark[1..], out var n) ? n : 0)
                    .DefaultIfEmpty(0).Max() + 1);

}

/// <summary>One 2-D point (X, Y).</summary>
public readonly record struct SbPt(double X, double Y);
