// Stand-in for Revit (the host), which can't be had here: Revit's steel fabrication data and the
// Steel Connections objects. Fabrication ids are kept per element; the Advance Steel database is
// Revit's Steel Connections add-in, which does not run here, so there is no current steel document.
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Steel
{
    public partial class SteelElementProperties
    {
        private static readonly ConditionalWeakTable<Element, SteelElementProperties> Tagged = new();
        private SteelElementProperties(Guid id) => UniqueID = id;
        internal Guid UniqueID { get; }

        public static SteelElementProperties? GetSteelElementProperties(Element? element) =>
            element is not null && Tagged.TryGetValue(element, out var p) ? p : null;

        public static void AddFabricationInformationForRevitElements(Document aDoc, IList<ElementId> elementIds)
        {
            foreach (var element in elementIds.Select(aDoc.GetElement))
                if (element is not null && GetSteelElementProperties(element) is null) Tagged.Add(element, new SteelElementProperties(Guid.NewGuid()));
        }

        public static Guid GetFabricationUniqueID(Document aDoc, Reference reference) =>
            GetSteelElementProperties(aDoc.GetElement(reference))?.UniqueID
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element has no fabrication information.");

        public static Reference? GetReference(Document aDoc, Guid fabricationUniqueId) =>
            new FilteredElementCollector(aDoc).FirstOrDefault(e => GetSteelElementProperties(e)?.UniqueID == fabricationUniqueId) is { } e
                ? new Reference(e) : null;
    }
}

namespace Autodesk.SteelConnectionsDB
{
    // Groups steel changes, which the objects here hold as soon as they are made.
    public partial class FabricationTransaction(Autodesk.Revit.DB.Document doc, bool clearSelection, string name, bool useRevitTransaction) : IDisposable
    {
        public void Commit() { }
        public void Dispose() { }
    }
}

namespace Autodesk.AdvanceSteel.Geometry
{
    public partial class Point3d(double x, double y, double z)
    {
        internal (double X, double Y, double Z) At { get; } = (x, y, z);
        public double DistanceTo(Point3d other) =>
            Math.Sqrt(Math.Pow(At.X - other.At.X, 2) + Math.Pow(At.Y - other.At.Y, 2) + Math.Pow(At.Z - other.At.Z, 2));
    }

    public partial class Vector3d(double x, double y, double z)
    {
        internal (double X, double Y, double Z) Along { get; } = (x, y, z);
    }

    public partial class Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        internal (Point3d Origin, Vector3d X, Vector3d Y) Axes { get; } = (origin, xAxis, yAxis);
    }
}

namespace Autodesk.AdvanceSteel.CADAccess
{
    public partial class FilerObject
    {
        private static readonly Dictionary<string, FilerObject> Written = new();
        private readonly Guid _id = Guid.NewGuid();
        internal string Handle => _id.ToString("N");
        public Guid GetUniqueId() => _id;
        public void WriteToDb() => Written[Handle] = this;
        public static FilerObject? GetFilerObjectByHandle(string handle) => Written.GetValueOrDefault(handle);
    }
}

namespace Autodesk.AdvanceSteel.DocumentManagement
{
    public partial class DocumentManager
    {
        // The Steel Connections add-in has no open document here.
        public static Document? GetCurrentDocument() => null;
    }

    public partial class Document
    {
        public Database CurrentDatabase { get; } = new();
    }

    public partial class Database
    {
        private readonly UidDictionary _uids = new();
        public UidDictionary getUidDictionary() => _uids;
    }

    public partial class UidDictionary
    {
        private readonly Dictionary<Guid, string> _handles = new();
        public string GetHandle(Guid uid) => _handles.TryGetValue(uid, out var h) ? h
            : throw new Autodesk.Revit.Exceptions.ArgumentException("No steel object has this id.");
    }
}

namespace Autodesk.AdvanceSteel.Modelling
{
    using Autodesk.AdvanceSteel.Geometry;

    public partial class Beam(Point3d start, Point3d end) : CADAccess.FilerObject
    {
        public enum eEnd { kStart = 0, kEnd = 1 }
        private readonly List<BeamShortening> _features = new();
        public Point3d GetPointAtStart() => start;
        public Point3d GetPointAtEnd() => end;
        public void AddFeature(BeamShortening feature) => _features.Add(feature);
    }

    public partial class BeamShortening(Beam.eEnd end, double length)
    {
        private (Beam.eEnd End, double Length, Point3d? Point, Vector3d? Normal) _cut = (end, length, null, null);
        public void Set(Point3d point, Vector3d normal, Beam.eEnd end) => _cut = (end, _cut.Length, point, normal);
    }

    public partial class Plate(Plane plane, Point3d center, double width, double length) : CADAccess.FilerObject
    {
        internal (Plane Plane, Point3d Center, double Width, double Length) Outline { get; } = (plane, center, width, length);
        public double Thickness { get; set; }
    }
}
