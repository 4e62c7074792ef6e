namespace Obtalix.Core.Rebar;

/// <summary>
/// แถวสูตรเหล็กงอ (BBS) ต่อขนาดเหล็กหนึ่งขนาด
/// </summary>
public sealed record BendRow(
    string Bar,
    double D,
    double MainD = 0,
    double Main180G = 0,
    double Main180J = 0,
    double Main90G = 0,
    double Main90J = 0,
    double TieD = 0,
    double Tie90G = 0,
    double Tie90J = 0,
    double Tie135G = 0,
    double Tie135J = 0,
    double SeisD = 0,
    double Seis135G = 0,
    double Seis135J = 0);
