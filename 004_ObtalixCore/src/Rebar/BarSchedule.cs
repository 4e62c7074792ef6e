namespace Obtalix.Core.Rebar;

/// <summary>構件明細中的一行。</summary>
public sealed record BdLine(
    string Partition,       // 部位分區（進入 Bar Mark 區域碼）
    string Title,           // 構件名稱
    double B,               // 截面寬 cm
    double H,               // 截面深 cm
    int Spans,              // 跨數
    double LengthMm,        // 構件長 mm
    int Bars,               // 鋼筋支數
    string Sheet);          // 圖檔

/// <summary>斷面上的一個鋼筋切口。</summary>
public sealed record BdCut(int Span, char Pos, double X, string Signature = "", string Title = "")
{
    /// <summary>
    /// The mark depends only on Span and Pos; X, Signature and Title do not affect it.
    /// </summary>
    public string Mark => BeamSheet.Mark(Span, Pos);        // 套用 Bar Mark 區域碼
}

/// <summary>一個斷面與其所有切口。</summary>
public sealed record BdSection(string Name, string Label, IReadOnlyList<BdCut> Cuts)
{
    /// <summary>
    /// The code comes from Label only; Name and Cuts do not affect it.
    /// </summary>
    public string Code => BeamSheet.Code(Label);
}
