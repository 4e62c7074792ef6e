/*
 * Reads every Grid and Level in a Revit document and turns each into a core ExistingGrid or
 * ExistingLevel record measured in millimetres. Each element gets its id from GlobalIds.Of. An
 * element whose id lookup throws is dropped instead of failing the whole read. Units does the
 * feet-to-millimetre conversion for grid end points and level elevations.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.GridLevels;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// อ่าน Grid และ Level จากไฟล์โมเดล (mm เท่านั้น — แปลง ft ของ Revit ที่นี่ที่เดียว)
/// </summary>
public sealed class RevitGridLevelReader
{
    private readonly Document _document;

    public RevitGridLevelReader(Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public IReadOnlyList<ExistingGrid> Grids()
    {
        return new FilteredElementCollector(_document)
            .OfClass(typeof(Grid))
            .Cast<Grid>()
            .Select(grid => new { Grid = grid, Id = TryGlobalId(grid) })
            .Where(item => item.Id != null)
            .Select(item =>
            {
                // Only the curve's two end points and the IsCurved flag reach ExistingGrid.
                Curve curve = item.Grid.Curve;
                return new ExistingGrid(
                    item.Id!,
                    item.Grid.Name,
                    ToPoint(curve.GetEndPoint(0)),
                    ToPoint(curve.GetEndPoint(1)),
                    item.Grid.IsCurved);
            })
            .ToList();
    }

    public IReadOnlyList<ExistingLevel> Levels()
    {
        return new FilteredElementCollector(_document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .Select(level => new { Level = level, Id = TryGlobalId(level) })
            .Where(item => item.Id != null)
            .Select(item => new ExistingLevel(item.Id!, item.Level.Name, Units.ToMillimetres(item.Level.Elevation)))
            .ToList();
    }

    private static PointMm ToPoint(XYZ point)
    {
        // Z is dropped, so grid points are plan X/Y coordinates only.
        return new PointMm(Units.ToMillimetres(point.X), Units.ToMillimetres(point.Y));
    }

    private string? TryGlobalId(Element element)
    {
        try
        {
            // Any exception here becomes null, and the Where filters in Grids and Levels then skip
            // that element.
            return GlobalIds.Of(_document, element);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
