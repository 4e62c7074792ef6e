using System.Collections.Generic;
using static Obtalix.Core.Rebar.BendingDraft;

namespace Obtalix.Core.Rebar;

/// <summary>One structural rebar as the bill of materials records it: its source element, mark,
/// bar type and grade, shape legs and normal, length and host.</summary>
public sealed record BomBar(string SourceId, long ElementId, int Position, string Mark, string BarType, string Grade,
    double DiameterMm, string ShapeName, IReadOnlyList<Pt> Legs, Pt Normal, double? LengthMm,
    string HostCategory, string Host, long HostId, string Level, bool Variable = false);
