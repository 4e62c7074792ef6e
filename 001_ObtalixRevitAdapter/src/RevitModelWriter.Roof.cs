using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.RoofStructure;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// The roof around the roof structure: lifted onto the purlins, and the members made coloured by
/// their role in a view.
/// </summary>
public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>
    /// Moves the roof up (or down) by <paramref name="mm"/> through its offset from its level: Base
    /// Offset of a footprint roof, Offset of an extrusion roof. False when the roof has no such
    /// offset to change.
    /// </summary>
    public bool LiftRoof(RoofBase roof, double mm)
    {
        var offset = roof.get_Parameter(roof is ExtrusionRoof
            ? BuiltInParameter.ROOF_CONSTRAINT_OFFSET_PARAM
            : BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
        if (offset is null || offset.IsReadOnly) return false;
        return offset.Set(offset.AsDouble() + Units.ToFeet(mm));
    }

    /// <summary>
    /// Colours each member's elements in <paramref name="view"/> by its role: the surfaces in solid
    /// fill of the colour, their lines a shade darker.
    /// </summary>
    public void ColorRoof(View view, IReadOnlyList<(RsMember Member, IReadOnlyList<ElementId> Pieces)> parts,
        Func<RsRole, (byte R, byte G, byte B)> colour)
    {
        var solid = new FilteredElementCollector(_document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        // One look per role, shared by all its members.
        var looks = new Dictionary<RsRole, OverrideGraphicSettings>();
        foreach (var (member, pieces) in parts)
        {
            if (!looks.TryGetValue(member.Role, out var look))
            {
                var (r, g, b) = colour(member.Role);
                var c = new Color(r, g, b);
                // Lines are drawn at 70 % of the fill colour.
                var darker = new Color((byte)(r * .7), (byte)(g * .7), (byte)(b * .7));
                look = new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(c)
                    .SetCutForegroundPatternColor(c).SetProjectionLineColor(darker).SetCutLineColor(darker);
                if (solid is not null) look.SetSurfaceForegroundPatternId(solid.Id).SetCutForegroundPatternId(solid.Id);
                looks[member.Role] = look;
            }

            // Elements deleted since they were made are passed over.
            foreach (var id in pieces.Where(id => _document.GetElement(id) is not null))
                view.SetElementOverrides(id, look);
        }
    }
}
