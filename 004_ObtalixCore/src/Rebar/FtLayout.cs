namespace Obtalix.Core.Rebar;

/// <summary><c>@</c> for spacing, a bar count otherwise.</summary>
public sealed record FtLayout(FtRule Rule, double Spacing = 0, int Count = 0)
{
    public override string ToString() => Rule switch
    {
        FtRule.Single => "1 เส้น",
        FtRule.FixedNumber => $"{Count} เส้น",
        _ => $"@{Spacing:0}",
    };
}
