using System.Collections.Generic;

namespace Obtalix.Core.RoofStructure;

/// <summary>เส้นวาด 2D: จุดเรียงกัน, ปิดรูปหรือไม่, และหมึก.</summary>
public sealed record RsDrawLine(IReadOnlyList<(double X, double Y)> Points, bool Closed, RsInk Ink);

/// <summary>พื้นที่ระบาย 2D จากลูปขอบ.</summary>
public sealed record RsDrawFill(IReadOnlyList<IReadOnlyList<(double X, double Y)>> Loops);
