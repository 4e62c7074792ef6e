// Stand-in for Revit's Steel Connections add-in (Advance Steel inside Revit), which can't be had here:
// each Revit document has a steel document; its database holds a beam for each framing member tagged
// with fabrication information (from its location line, in mm, as Advance Steel measures), takes
// shortenings on those beams, and makes the plates written to it Revit elements when the fabrication
// transaction commits.
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using RevitDB = Autodesk.Revit.DB;

namespace Autodesk.SteelConnectionsDB
{
    // The steel changes of one step on the Revit document: its steel document is the current one
    // until the transaction ends; what it did not commit is taken back.
    public partial class FabricationTransaction : IDisposable
    {
        private readonly Document _steel;
        private bool _ended;

        public FabricationTransaction(RevitDB.Document doc, bool clearSelection, string name, bool useRevitTransaction)
        {
            _steel = DocumentManager.Open(doc);
            _steel.CurrentDatabase.Begin();
        }

        public void Commit()
        {
            _steel.CurrentDatabase.Commit();
            End();
        }

        public void Dispose()
        {
            if (!_ended) _steel.CurrentDatabase.RollBack();
            End();
        }

        private void End() { _ended = true; DocumentManager.Current = null; }
    }
}

namespace Autodesk.AdvanceSteel.Geometry
{
    public partial class Point3d(double x, double y, double z)
    {
        internal (double X, double Y, double Z) At { get; } = (x, y, z);
        public double DistanceTo(Point3d other) =>
            Math.Sqrt(Math.Pow(At.X - other.At.X, 2) + Math.Pow(At.Y - other.At.Y, 2) + Math.Pow(At.Z - other.At.Z, 2));
        internal RevitDB.XYZ InFeet => new(At.X / 304.8, At.Y / 304.8, At.Z / 304.8);
    }

    public partial class Vector3d(double x, double y, double z)
    {
        internal (double X, double Y, double Z) Along { get; } = (x, y, z);
        internal RevitDB.XYZ Unit => new RevitDB.XYZ(Along.X, Along.Y, Along.Z).Normalize();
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
        internal Guid Uid { get; init; } = Guid.NewGuid();
        internal string Handle => Uid.ToString("N");
        public Guid GetUniqueId() => Uid;

        public void WriteToDb() => (DocumentManager.Current ?? throw new InvalidOperationException("No steel document is open."))
            .CurrentDatabase.Write(this);

        public static FilerObject? GetFilerObjectByHandle(string handle) => DocumentManager.Current?.CurrentDatabase.Find(handle);
    }
}

namespace Autodesk.AdvanceSteel.DocumentManagement
{
    using System.Runtime.CompilerServices;

    public partial class DocumentManager
    {
        private static readonly ConditionalWeakTable<RevitDB.Document, Document> Steel = new();

        // The steel document of the Revit document being worked on (here: the one whose fabrication
        // transaction is open).
        internal static Document? Current { get; set; }
        public static Document? GetCurrentDocument() => Current;

        internal static Document Open(RevitDB.Document revit) => Current = Steel.GetValue(revit, r => new Document(r));
    }

    public partial class Document
    {
        internal Document(RevitDB.Document revit) => CurrentDatabase = new Database(revit);
        public Database CurrentDatabase { get; }
    }

    public partial class Database
    {
        private readonly Dictionary<string, FilerObject> _objects = new();
        private readonly List<FilerObject> _written = new();
        private readonly List<(Beam, BeamShortening)> _cut = new();
        private readonly UidDictionary _uids;

        internal Database(RevitDB.Document revit) { Revit = revit; _uids = new UidDictionary(this); }
        internal RevitDB.Document Revit { get; }
        public UidDictionary getUidDictionary() => _uids;

        internal FilerObject? Find(string handle) => _objects.GetValueOrDefault(handle);
        internal void Write(FilerObject o) { _objects[o.Handle] = o; _written.Add(o); }
        internal void Cut(Beam beam, BeamShortening shortening) => _cut.Add((beam, shortening));

        // A tagged framing member's beam: its location line in mm, with the member's fabrication id.
        internal Beam? BeamOf(Guid uid)
        {
            if (_objects.TryGetValue(uid.ToString("N"), out var o)) return o as Beam;
            if (RevitDB.Steel.SteelElementProperties.GetReference(Revit, uid) is not { } r
                || Revit.GetElement(r)?.Location is not RevitDB.LocationCurve { Curve: var c }) return null;
            Point3d Mm(RevitDB.XYZ p) => new(p.X * 304.8, p.Y * 304.8, p.Z * 304.8);
            var beam = new Beam(Mm(c.GetEndPoint(0)), Mm(c.GetEndPoint(1))) { Uid = uid };
            _objects[beam.Handle] = beam;
            return beam;
        }

        internal void Begin() { _written.Clear(); _cut.Clear(); }

        // Plates written in the transaction become Revit elements, tagged with their ids.
        internal void Commit()
        {
            foreach (var plate in _written.OfType<Plate>())
                RevitDB.Steel.SteelElementProperties.Tag(SteelPlateElement.Make(Revit, plate), plate.Uid);
            Begin();
        }

        internal void RollBack()
        {
            foreach (var o in _written) _objects.Remove(o.Handle);
            foreach (var (beam, shortening) in _cut) beam.Features.Remove(shortening);
            Begin();
        }
    }

    public partial class UidDictionary
    {
        private readonly Database _database;
        internal UidDictionary(Database database) => _database = database;
        public string GetHandle(Guid uid) => (_database.Find(uid.ToString("N")) ?? _database.BeamOf(uid))?.Handle
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No steel object has this id.");
    }

    // A plate as Revit shows it: its outline on its plane, its thickness off the plane along the normal.
    internal sealed class SteelPlateElement : RevitDB.Element
    {
        private RevitDB.Solid _solid = null!;

        internal static SteelPlateElement Make(RevitDB.Document revit, Plate plate)
        {
            var (plane, centre, width, length) = plate.Outline;
            var (x, y) = (plane.Axes.X.Unit, plane.Axes.Y.Unit);
            var (hx, hy) = (x.Multiply(width / 2 / 304.8), y.Multiply(length / 2 / 304.8));
            var c = centre.InFeet;
            var element = revit.AddOf(new SteelPlateElement(), RevitDB.BuiltInCategory.OST_StructConnectionPlates);
            element._solid = new RevitDB.Solid(element.Id, [c - hx - hy, c + hx - hy, c + hx + hy, c - hx + hy],
                x.CrossProduct(y).Normalize().Multiply(plate.Thickness / 304.8));
            return element;
        }

        public override RevitDB.GeometryElement? get_Geometry(RevitDB.Options options) => new([_solid]);
        internal override IEnumerable<RevitDB.XYZ> ExtentPoints() => _solid.Vertices;
    }
}

namespace Autodesk.AdvanceSteel.Modelling
{
    public partial class Beam(Point3d start, Point3d end) : FilerObject
    {
        public enum eEnd { kStart = 0, kEnd = 1 }
        internal List<BeamShortening> Features { get; } = new();
        public Point3d GetPointAtStart() => start;
        public Point3d GetPointAtEnd() => end;
        public void AddFeature(BeamShortening feature)
        {
            Features.Add(feature);
            DocumentManager.Current?.CurrentDatabase.Cut(this, feature);
        }
    }

    // Cuts the beam's end back to the plane through the point with the normal.
    public partial class BeamShortening(Beam.eEnd end, double length)
    {
        internal (Beam.eEnd End, double Length, Point3d? Point, Vector3d? Normal) Cut { get; private set; } = (end, length, null, null);
        public void Set(Point3d point, Vector3d normal, Beam.eEnd end) => Cut = (end, Cut.Length, point, normal);
    }

    public partial class Plate(Plane plane, Point3d center, double width, double length) : FilerObject
    {
        internal (Plane Plane, Point3d Center, double Width, double Length) Outline { get; } = (plane, center, width, length);
        public double Thickness { get; set; }
    }
}
