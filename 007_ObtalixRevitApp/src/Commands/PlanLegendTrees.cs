using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Obtalix.Core.Views;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Trees for the Plan Legend, drawn as 2D detail-item families of filled regions and detail lines.
/// </summary>
internal static class PlanLegendTrees
{
    /// <summary>
    /// Metres to feet, since Revit works in feet internally. One metre is about 3.2808 ft.
    /// </summary>
    private const double Ft = 1.0 / 0.3048;

    /// <summary>The family member for this style and displayed size, built the first time it is asked for.</summary>
    public static FamilySymbol Symbol(Document document, int style, double diameterM, Rgb light, Rgb dark)
    {
        string name = PlanLegend.TreeFamily(style, diameterM, light, dark);
        // Drawing points are scaled by this radius. A FamilySize of 6 m gives a radius of 3 m,
        // which is about 9.84 ft.
        Family? family = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name) ??
                         Make(document, name, TreeShapes.Draw(style), PlanLegend.FamilySize(diameterM) / 2.0 * Ft, light, dark);

        // Takes the first type the family carries.
        return (FamilySymbol)document.GetElement(family.GetFamilySymbolIds().First());
    }

    /// <summary>
    /// The family is written out and loaded, not authored in the project.
    /// </summary>
    private static Family Make(Document document, string name, TreeDrawing drawing, double radius, Rgb light, Rgb dark)
    {
        Autodesk.Revit.ApplicationServices.Application application = document.Application;
        string template = Path.Combine(application.FamilyTemplatePath, "Metric Detail Item.rft");
        if (!File.Exists(template))
        {
            throw new FileNotFoundException("ไม่พบแม่แบบ Metric Detail Item.rft ของ Revit — ต้นไม้ 2D ทำไม่ได้", template);
        }

        // The file keeps the family's name, so a later run overwrites the same file.
        string folder = Path.Combine(Path.GetTempPath(), "OBTALIX", "PlanLegend");
        // Creates the folder path if it is missing. It does nothing when the folder already
        // exists.
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name + ".rfa");

        Document family = application.NewFamilyDocument(template);
        try
        {
            View view = new FilteredElementCollector(family).OfClass(typeof(ViewPlan)).Cast<View>().First();
            using (Transaction tr = new Transaction(family, "Tree"))
            {
                tr.Start();
                ElementId solid = (from f in new FilteredElementCollector(family).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                                   where f.GetFillPattern().IsSolidFill
                                   select f.Id).First();

                // Filled-region types have no per-instance colour, so one is needed per fill colour.
                FilledRegionType template2 = new FilteredElementCollector(family).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().First();
                ElementId Fill(string typeName, Rgb colour)
                {
                    // Each family document is new, so these two type names do not clash there.
                    FilledRegionType t = (FilledRegionType)template2.Duplicate(typeName);
                    t.ForegroundPatternId = solid;
                    t.ForegroundPatternColor = new Autodesk.Revit.DB.Color(colour.R, colour.G, colour.B);
                    // With no background pattern, only the solid foreground colour shows.
                    t.BackgroundPatternId = ElementId.InvalidElementId;
                    return t.Id;
                }

                ElementId fillLight = Fill("Tree Light", light);
                ElementId fillDark = Fill("Tree Dark", dark);
                ElementId edgeLight = Stroke("Tree Light", light);
                ElementId edgeDark = Stroke("Tree Dark", dark);

                // The lighter fills first, each on its own, then the darker ones over them, as one
                // region where Revit accepts it and one by one where it does not.
                foreach (TreeFill fill in drawing.Fills.Where(f => !f.Dark))
                {
                    // Light fills marked Edge get the dark outline instead of the light one.
                    DrawLoops(new List<CurveLoop>(1) { Loop(fill) }, fillLight, fill.Edge ? edgeDark : edgeLight);
                }

                List<TreeFill> dark2 = drawing.Fills.Where(f => f.Dark).ToList();
                // The count check keeps an empty loop list from reaching FilledRegion.Create. A
                // false result means the combined region was refused, so each dark fill is redrawn
                // on its own.
                if (dark2.Count > 0 && !DrawLoops(dark2.Select(Loop).ToList(), fillDark, edgeDark))
                {
                    foreach (TreeFill fill in dark2) DrawLoops(new List<CurveLoop>(1) { Loop(fill) }, fillDark, edgeDark);
                }

                // Detail lines in the dark line style.
                GraphicsStyle black = (GraphicsStyle)family.GetElement(edgeDark);
                foreach (IReadOnlyList<TreePoint> line in drawing.Lines)
                {
                    for (int i = 0; i + 1 < line.Count; i++)
                    {
                        XYZ a = At(line[i]);
                        XYZ b = At(line[i + 1]);
                        if (a.DistanceTo(b) < application.ShortCurveTolerance) continue; // Line.CreateBound refuses a too-short line.
                        ((CurveElement)family.FamilyCreate.NewDetailCurve(view, Autodesk.Revit.DB.Line.CreateBound(a, b))).LineStyle = black;
                    }
                }

                // An optional trunk dot, drawn last.
                if (drawing.Dot > 0)
                {
                    // Dot is a fraction of the radius. A Dot of 0.1 with a 9.84 ft radius gives a
                    // disc about 0.98 ft across the radius.
                    FilledRegion.Create(family, fillDark, view.Id, new List<CurveLoop>(1) { Disc(XYZ.Zero, drawing.Dot * radius) }).SetLineStyleId(edgeDark);
                }

                tr.Commit();
            }

            // Saving happens inside the try so that the finally block still closes the family
            // document after the file is written.
            family.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });

            /// <summary>A lineweight-1 line style in the given colour.</summary>
            ElementId Stroke(string styleName, Rgb colour)
            {
                Category style = family.Settings.Categories.NewSubcategory(family.Settings.Categories.get_Item(BuiltInCategory.OST_Lines), styleName);
                style.LineColor = new Autodesk.Revit.DB.Color(colour.R, colour.G, colour.B);
                // Lineweight 1 keeps the tree outlines thin.
                style.SetLineWeight(1, GraphicsStyleType.Projection);
                return style.GetGraphicsStyle(GraphicsStyleType.Projection).Id;
            }

            /// <summary>False when Revit will not draw these loops as one region.</summary>
            bool DrawLoops(IList<CurveLoop> loops, ElementId type, ElementId edge)
            {
                try
                {
                    FilledRegion.Create(family, type, view.Id, loops).SetLineStyleId(edge);
                    return true;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    return false;
                }
            }

            CurveLoop Loop(TreeFill fill)
            {
                CurveLoop loop = new CurveLoop();
                for (int i = 0; i < fill.Points.Count; i++)
                {
                    // The modulo joins the last point back to the first, closing the loop. Two
                    // consecutive points that coincide make CreateBound throw.
                    loop.Append(Autodesk.Revit.DB.Line.CreateBound(At(fill.Points[i]), At(fill.Points[(i + 1) % fill.Points.Count])));
                }

                return loop;
            }

            XYZ At(TreePoint p)
            {
                // Tree points are in units of the radius, so a point at (1, 0) lies on the rim. Z
                // stays 0 to keep every curve in the plan view's plane.
                return new XYZ(p.X * radius, p.Y * radius, 0);
            }
        }
        finally
        {
            // Closes without saving, because the file was already written by SaveAs. This also
            // runs when building fails, so the family document is never left open.
            family.Close(false);
        }

        Family result;
        using (Transaction tr = new Transaction(document, "Plan Legend: ต้นไม้ 2D"))
        {
            tr.Start();
            // LoadFamily returns false when a family of this name is already loaded, and the
            // existing one is then found by name.
            if (!document.LoadFamily(path, out result))
            {
                // Already in this project from an earlier run.
                result = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().First(f => f.Name == name);
            }

            tr.Commit();
        }

        Serilog.Log.Information("Plan Legend: tree family {Name} made", name);
        return result;
    }

    /// <summary>A solid disc of a filled-region type, from two semicircular arcs.</summary>
    public static CurveLoop Disc(XYZ centre, double radius)
    {
        CurveLoop loop = new CurveLoop();
        // Two half arcs meet end to end to form one closed loop for the region.
        loop.Append(Autodesk.Revit.DB.Arc.Create(centre, radius, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
        loop.Append(Autodesk.Revit.DB.Arc.Create(centre, radius, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
        return loop;
    }
}
