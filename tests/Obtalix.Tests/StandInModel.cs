using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Revit.Adapter;

namespace Obtalix.Tests;

/// <summary>What the job tests share on a stand-in document: the writer's transaction, the model's
/// first level and elements, walls and points drawn in millimetres, and a temporary folder.</summary>
internal static class StandInModel
{
    internal const double Ft = 304.8;

    /// <summary>The writer as the program joins it: <c>ChangeSetApplier.Apply</c> with the
    /// <c>RevitModelWriter</c>, inside one stand-in transaction.</summary>
    internal static ChangeSetResult Apply(Document document, IChangeSet changes)
    {
        using var transaction = new Transaction(document, changes.Description);
        transaction.Start();
        ChangeSetResult result = ChangeSetApplier.Apply(changes, new RevitModelWriter(document));
        transaction.Commit();
        return result;
    }

    internal static string Folder(string name) => Directory.CreateTempSubdirectory("obtalix-" + name).FullName;

    /// <summary>A point given in millimetres.</summary>
    internal static XYZ Mm(double x, double y, double z = 0) => new(x / Ft, y / Ft, z / Ft);

    internal static Level Level1(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();

    internal static List<T> All<T>(Document document) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().ToList();

    /// <summary>A wall on the first level from (x1, y1) to (x2, y2) (mm), of the first wall type unless given.</summary>
    internal static Wall Wall(Document document, double x1, double y1, double x2, double y2, double heightMm = 3000, WallType? type = null,
        bool structural = false) =>
        Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(new XYZ(x1 / Ft, y1 / Ft, 0), new XYZ(x2 / Ft, y2 / Ft, 0)),
            (type ?? new FilteredElementCollector(document).OfClass(typeof(WallType)).First()).Id, Level1(document).Id, heightMm / Ft, 0, false, structural);
}
