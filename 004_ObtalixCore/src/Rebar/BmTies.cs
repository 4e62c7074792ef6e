using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// Denser tie zones of a beam, in three slots keyed "S0", "S1" and "S2".
///
/// Mode decides how many are used:
///   • Uniform: S0 alone;
///   • Zoned: S0, S1 and S2.
/// </summary>
/// <param name="FirstOffset">C/C distance (mm) from a column face to the first tie of a span.</param>
public sealed record BmTies(string Shape, string Hook, BmTieMode Mode,
                            BmTieZone S0, BmTieZone S1, BmTieZone S2, double FirstOffset = 50)
{
    /// <summary>Key of the S0 zone.</summary>
    public const string Middle = "S0";
    /// <summary>Key of the S1 zone.</summary>
    public const string End = "S1";
    /// <summary>Key of the S2 zone.</summary>
    public const string Inner = "S2";

    /// <summary>Set for a cantilever span; not serialized.</summary>
    [JsonIgnore]
    public bool Cantilever { get; init; }

    /// <summary>The zone keyed "S0", "S1" or "S2"; any other key gives S0.</summary>
    public BmTieZone Of(string key) => key == End ? S1 : key == Inner ? S2 : S0;

    /// <summary>The largest-diameter tie bar among the zones in use.</summary>
    public FtBar Outer => (Mode == BmTieMode.Uniform
            ? new[] { S0 }
            : new[] { S0, S1, S2 })
        .Select(z => z.Bar).OrderByDescending(b => b.D).First();
}
