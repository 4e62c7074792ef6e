// Stand-in for Revit (the host), which can't be had here: Revit's steel fabrication data. Fabrication
// ids are kept per element; the steel objects themselves are Steel Connections' (AddIns/SteelConnections).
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

        // Steel Connections gives the Revit element of a steel object it made the object's id.
        internal static void Tag(Element element, Guid fabricationUniqueId) => Tagged.AddOrUpdate(element, new SteelElementProperties(fabricationUniqueId));

        public static Reference? GetReference(Document aDoc, Guid fabricationUniqueId) =>
            new FilteredElementCollector(aDoc).FirstOrDefault(e => GetSteelElementProperties(e)?.UniqueID == fabricationUniqueId) is { } e
                ? new Reference(e) : null;
    }
}
