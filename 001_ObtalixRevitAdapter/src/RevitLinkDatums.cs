using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.GridLevels;

namespace Obtalix.Revit.Adapter;

/// <summary>A link the view page may offer for hide-and-read.</summary>
/// <param name="Name">The link TYPE's name — the page's per-link pick and header.</param>
public sealed record LinkChoice(ElementId InstanceId, string Name);

/// <summary>
/// The READ side of grids & levels: how the page picks in a link's own document
/// and what one reads off it.
/// </summary>
public static class RevitLinkDatums
{
    /// <summary>
    /// The links worth picking in — loaded only: an unloaded link carries no document
    /// to read. Each instance is its own entry, ordered by type name; a type placed
    /// more than once gets a numbered suffix from its second instance on.
    /// </summary>
    public static IReadOnlyList<LinkChoice> Links(Document document)
    {
        // Sorting goes by type name only, so instances of one type keep the collector's order
        // among themselves.
        List<(ElementId InstanceId, string TypeName)> loaded = [.. new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
            .Where(link => link.GetLinkDocument() is not null)
            .Select(link => (link.Id, TypeName: document.GetElement(link.GetTypeId())?.Name ?? link.Name))
            .OrderBy(link => link.TypeName, System.StringComparer.CurrentCulture)];
        // A type placed twice is two links here, each its own row,
        // suffixed in the same alphabetical order the links were listed in.
        Dictionary<string, int> seen = new(System.StringComparer.CurrentCultureIgnoreCase);
        return [.. loaded.Select(link =>
        {
            // The first instance gets 1 and keeps its bare name; the second becomes "Name (2)".
            int occurrence = seen[link.TypeName] = seen.GetValueOrDefault(link.TypeName) + 1;
            return new LinkChoice(link.InstanceId, occurrence == 1 ? link.TypeName : $"{link.TypeName} ({occurrence})");
        })];
    }

    /// <summary>
    /// One grid or level of a loaded link, positions walked up through the link's own
    /// transform; null — never a throw — when the reference is not a grid or level
    /// of a loaded link, which the page merely skips.
    /// </summary>
    public static LinkDatum? Read(Document document, Reference reference)
    {
        // A host-file element or an unloaded link yields null here instead of an exception.
        if (document.GetElement(reference.ElementId) is not RevitLinkInstance instance || instance.GetLinkDocument() is not { } linkDocument)
            return null;
        Element datum = linkDocument.GetElement(reference.LinkedElementId);
        Transform total = instance.GetTotalTransform();
        // INSTANCE + datum, never the datum alone: one type linked twice is two link
        // sources, each with its own datums.
        string key = $"{instance.Id.Value}:{reference.LinkedElementId.Value}";
        if (datum is Grid grid)
        {
            Curve geometry = grid.Curve;
            XYZ start = total.OfPoint(geometry.GetEndPoint(0));
            XYZ end = total.OfPoint(geometry.GetEndPoint(1));
            // Grids always carry elevation 0 and keep only XY: Z is dropped by Mm.
            return new LinkDatum(key, LinkDatumKind.Grid, grid.Name, Mm(start), Mm(end), 0, grid.IsCurved);
        }
        if (datum is Level level)
        {
            // The link's level at its placed height, measured from this file's own elevation base.
            double elevationMm = Units.ToMillimetres(total.OfPoint(new XYZ(0, 0, level.ProjectElevation)).Z) - ElevationBaseMm(document);
            return new LinkDatum(key, LinkDatumKind.Level, level.Name, new PointMm(0, 0), new PointMm(0, 0), elevationMm, false);
        }
        return null;
    }

    /// <summary>
    /// THIS file's elevation base: a level's project elevation minus its elevation.
    /// 0 in a file with no levels at all.
    /// </summary>
    public static double ElevationBaseMm(Document document)
    {
        Level? first = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
            .FirstOrDefault();
        // Any level will do, since project elevation minus elevation is the same offset for every
        // level in one file.
        return first is null ? 0 : Units.ToMillimetres(first.ProjectElevation - first.Elevation);
    }

    private static PointMm Mm(XYZ point) => new(Units.ToMillimetres(point.X), Units.ToMillimetres(point.Y));

    /// <summary>
    /// Only one link document's grids and levels can be picked at a time: the reference
    /// must be in the chosen link, never this file's own datums and never another link's.
    /// </summary>
    public sealed class GridsAndLevelsIn(Document document, ElementId linkId) : ISelectionFilter
    {
        /// <summary>
        /// The whole link instance must pass here so that its nested references can reach
        /// AllowReference.
        /// </summary>
        public bool AllowElement(Element element) => element.Id == linkId;

        public bool AllowReference(Reference reference, XYZ position)
        {
            // The reference's own element id must be the chosen link, which keeps references into
            // other links out.
            return reference.ElementId == linkId
                && document.GetElement(linkId) is RevitLinkInstance link
                && link.GetLinkDocument()?.GetElement(reference.LinkedElementId) is Grid or Level;
        }
    }
}
