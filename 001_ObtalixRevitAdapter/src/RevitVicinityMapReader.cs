using System;
using System.Linq;
using Autodesk.Revit.DB;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;

namespace Obtalix.Revit.Adapter
{
    /// <summary>
    /// Everything the vicinity-map view needs to rebuild one ViewDrafting.
    /// </summary>
    public sealed record MapViewState(
        string ViewId,
        string ViewName,
        int Scale,
        MapData Map,
        bool HasImage,
        bool ImageShown,
        int ImageTransparency = 0,
        bool ImageHiddenForNow = false,
        string? ImagePath = null);

    /// <summary>
    /// Finds vicinity-map views and reads their map and image state.
    /// </summary>
    public static class RevitVicinityMapReader
    {
        /// <summary>A label counts as moved when its text sits farther than this from its place.</summary>
        const double MovedBeyondMm = 1;

        public static View? FindView(Document document, View? active)
        {
            // The active view wins when it is itself a map view, so the user's current map is
            // preferred over the others.
            if (active is ViewDrafting && IsMapView(active)) return active;

            // Otherwise the first map view by name in the current culture is taken, or null when
            // the document has none.
            return new FilteredElementCollector(document)
                .OfClass(typeof(ViewDrafting))
                .Cast<View>()
                .Where(v => !v.IsTemplate && IsMapView(v))
                .OrderBy(v => v.Name, StringComparer.CurrentCulture)
                .FirstOrDefault();
        }

        /// <summary>
        /// A map view is recognised from its own managed record, never from a name.
        /// </summary>
        public static bool IsMapView(View view)
        {
            // The record must be on this element itself, so a view duplicated with its record is
            // not taken for a map view.
            var record = ManagedElementStorage.Read(view);
            return record is { Purpose: "vicinity-map-view" }
                && record.IsOnItsOwnElement(view.UniqueId);
        }

        public static MapViewState Read(Document document, View view)
        {
            //the view's layer first, then the view's older map record
            var map = MapJson.TryRead(ViewLayerStorage.Read(view, "vicinity-map") ?? VicinityMapStorage.Read(view)) ??
                      new MapData(Array.Empty<MapItem>(), false, null, false, null);

            // Only elements whose own record says vicinity-map are collected, so a record carried
            // over to a copied element is ignored.
            var marked = new FilteredElementCollector(document).OwnedByView(view.Id)
                .WhereElementIsNotElementType()
                .Select(e => (Element: e, Record: ManagedElementStorage.Read(e)))
                .Where(x => x.Record is { Purpose: "vicinity-map" } &&
                            x.Record.IsOnItsOwnElement(x.Element.UniqueId))
                .ToList();

            //a newer writer's map must survive this version's picture of it
            if (!map.FromNewerVersion)
            {
                //the label each element's text came from, by the element's identity
                var notes = marked.Where(x => x.Element is TextNote)
                    .GroupBy(x => x.Record.Source ?? "")
                    .ToDictionary(g => g.Key, g => (TextNote)g.First().Element);

                // Items with no matching text note are kept unchanged, and the item order stays
                // the same.
                map = map with
                {
                    Items = [.. map.Items.Select(item =>
                        notes.TryGetValue(item.Id, out var note) ? NameAsFound(document, view, item, note) : item)]
                };
            }

            //the image and its settings come from the view's layer
            var layer = RevitViewLayerReader.Read(view, "vicinity-map");
            // The image counts as shown when at least one of its elements is visible in this view.
            var shown = RevitViewLayerReader.Images(view, "vicinity-map").Any(id => !document.GetElement(id).IsHidden(view));

            return new MapViewState(
                view.UniqueId,
                view.Name,
                view.Scale,
                map,
                layer.HasImage,
                shown,
                layer.ImageTransparency,
                layer.ImageHiddenForNow,
                layer.ImagePath);
        }

        /// <summary>
        /// The label with its name where the text note was found, when the note
        /// was moved off the name's place; otherwise the label unchanged.
        /// </summary>
        static MapItem NameAsFound(Document document, View view, MapItem item, TextNote note)
        {
            // Labels with no computed name place are returned as they are, so only placed names
            // can be found moved.
            if (MapChangeSet.NamePlace(item, view.Scale) is not (Pt home, var angle, var held)) return item;

            // The note's coordinate is in Revit internal units, so it is converted to millimetres
            // to compare with the stored place.
            var actual = new Pt(Units.ToMillimetres(note.Coord.X), Units.ToMillimetres(note.Coord.Y));
            // Straight-line distance, so a note 0.6 mm right and 0.8 mm up lies exactly 1 mm away
            // and still counts as unmoved.
            if (Math.Sqrt(Math.Pow(actual.X - home.X, 2) + Math.Pow(actual.Y - home.Y, 2)) <= MovedBeyondMm)
                return item;

            // The found position keeps the stored angle and is marked held, so the hand-placed
            // spot is kept from here on.
            return item with { Label = new MapLabel(actual, angle, true) };
        }
    }

    /// <summary>
    /// What the vicinity map learns about a view from its layer — the stored
    /// drawing and the image on it, with its settings.
    /// </summary>
    public sealed record LayerViewState(
        string Json,
        bool HasImage,
        int ImageTransparency,
        bool ImageHiddenForNow,
        string? ImagePath);
}
