using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Online;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Model-side presentation for footing templates: the template list, previews,
/// colouring by bar set and temporary isolation of footings.
/// </summary>
internal static class FootingTemplateViews
{
    public static string Folder => ReinforcementLibrary.Folder(PurchaseFileStore.ConfiguredRoot());

    /// The shipped templates merged with the user's own, and the user's own alone.
    public static (IReadOnlyList<FtTemplate> Webwide, IReadOnlyList<FtTemplate> Mine) Templates()
    {
        var mine = ReinforcementLibrary.Load(Folder);
        return (FootingTemplateStore.Merge(FootingTemplates.Shipped(), mine), mine);
    }

    /// The footing an element stands for: a nested instance is taken as the footing
    /// it belongs to, a top-level footing is itself. Nothing else qualifies.
    public static Element? Top(Element e)
    {
        var rule = new RevitFootingRebarReader.FootingsOnly();
        if (e is FamilyInstance f && f.SuperComponent is FamilyInstance way && rule.AllowElement(way))
            return way;
        return e is FamilyInstance hit && hit.SuperComponent is null && rule.AllowElement(e) ? e : null;
    }

    public static ElementId IdOf(string id) => new(long.Parse(id, System.Globalization.CultureInfo.InvariantCulture));

    /// A cap's bars as coloured solid tubes (feet), each in the ink of its bar set,
    /// and the same bars traced flat just above the cap top.
    public static List<(XYZ A, XYZ B, XYZ N, ColorWithTransparency C)>[] Sketch(
        RevitFootingTemplates.Cap cap, FtTemplate template, IReadOnlyList<FtSet> sets)
    {
        // Preview points are in feet; 304.8 mm per foot converts millimetres back to Revit's
        // internal feet.
        static XYZ P(FrPt p) => new(p.X / 304.8, p.Y / 304.8, p.Z / 304.8);

        var faces = new List<(XYZ A, XYZ B, XYZ N, ColorWithTransparency C)>();
        var trace = new List<(XYZ A, XYZ B, XYZ N, ColorWithTransparency C)>();
        // The flat trace sits 5 mm above the cap top, e.g. a top at 1 ft gives 309.8 mm.
        double stack = cap.Top * 304.8 + 5;

        foreach (var s in RevitFootingTemplates.Preview(cap, template, sets))
        {
            const int n = 6;
            const double radius = 2.5;

            var rgb = FootingTemplateBar.Ink(sets, s.Set);
            var colour = new ColorWithTransparency(rgb.R, rgb.G, rgb.B, 0);
            var pts = s.Points.Select(p => new FrPt(p.X * 304.8, p.Y * 304.8, p.Z * 304.8)).ToList();

            // The rounding radius is 2.5 bar diameters, e.g. 40 mm for a 16 mm bar; tubes use six
            // sides.
            foreach (var t in FrSolid.Tube(FrSolid.Rounded(pts, radius * s.D, s.Closed, n), s.D, s.Closed, n))
                faces.Add((P(t.A), P(t.B), P(t.C), colour));

            // The bar's plan trace, flattened just above the cap top; points closer
            // than 1 mm in plan to the previous one are dropped.
            var flat = new List<FrPt>();
            foreach (var p in pts)
            {
                // The distance is the plan Manhattan distance, X plus Y; height differences are
                // ignored because the trace is flattened.
                if (flat.Count != 0 && Math.Abs(flat[^1].X - p.X) + Math.Abs(flat[^1].Y - p.Y) <= 1) continue;
                flat.Add(p with { Z = stack });
            }

            // A trace needs at least two distinct plan points; a bar seen end-on collapses to one
            // and gets no trace.
            if (flat.Count > 1)
                foreach (var t in FrSolid.Tube(flat, s.D, s.Closed, n))
                    trace.Add((P(t.A), P(t.B), P(t.C), colour));
        }

        // Index 0 holds the tubes, index 1 the flat traces.
        return new[] { faces, trace };
    }

    /// The footings' template bars repainted by bar set in the view, or —
    /// <paramref name="on"/> off — cleared back to no override. One transaction;
    /// returns the number of bars touched.
    public static int Colour(Document document, View view, IEnumerable<ElementId> footings,
        IReadOnlyList<FtTemplate> templates, bool on, Func<FtTemplate, IReadOnlyList<FtSet>> setsOf)
    {
        // The project's solid fill pattern, if it has one.
        var solid = new FilteredElementCollector(document)
            .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);

        int painted = 0;
        using (var tx = new Transaction(document, on ? "Footing Rebar: Override สีเหล็กตามชุด" : "Footing Rebar: สีเหล็กปกติ"))
        {
            tx.Start();
            foreach (var sid in footings)
            {
                if (document.GetElement(sid) is not FamilyInstance fi) continue;
                var host = RebarHostData.GetRebarHostData(fi);
                if (host is null) continue;

                foreach (var bar in host.GetRebarsInHost())
                {
                    var note = bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    // Bars are matched to a template by a comment that starts with the template id
                    // followed by " · ".
                    var t = templates.FirstOrDefault(x => note.StartsWith(x.Id + " · ", StringComparison.Ordinal));
                    if (t is null) continue;

                    var o = new OverrideGraphicSettings();
                    if (on)
                    {
                        // The role is the comment text after the id and the three-character
                        // separator, e.g. "T1 · Bottom X" gives "Bottom X".
                        var role = note[(t.Id.Length + 3)..];
                        // setsOf gives the sets the template actually makes.
                        var sets = setsOf(t);
                        var set = sets.FirstOrDefault(s => s.Role == role);
                        // A bar whose role the template no longer makes keeps its current override
                        // and is not counted.
                        if (set is null) continue;

                        var ink = FootingTemplateBar.Ink(sets, set);
                        var colour = new Color(ink.R, ink.G, ink.B);
                        o.SetCutLineColor(colour);
                        // Without a solid fill pattern in the project only the cut line is
                        // coloured.
                        if (solid is not null)
                        {
                            o.SetSurfaceForegroundPatternId(solid.Id);
                            o.SetSurfaceForegroundPatternColor(colour);
                            o.SetCutForegroundPatternId(solid.Id);
                            o.SetCutForegroundPatternColor(colour);
                        }
                    }
                    // When off, an empty settings object clears every override on the bar,
                    // including ones set by hand.
                    view.SetElementOverrides(bar.Id, o);
                    painted++;
                }
            }
            tx.Commit();
        }
        return painted;
    }

    /// Temporarily isolates footings, with their sub-elements and hosted bars, in
    /// the active view and shows the footings transparent; Restore puts the view
    /// and the footings' overrides back.
    public sealed class Isolation(UIDocument ui, string name)
    {
        readonly Dictionary<ElementId, OverrideGraphicSettings> _before = new();
        View? _in;

        public bool On => _in is not null;

        /// <paramref name="with"/> adds further elements to the isolation, such as a
        /// footing's own sub-elements that would otherwise be hidden.
        public void Isolate(IReadOnlyList<ElementId> footings, IEnumerable<ElementId>? with = null)
        {
            var doc = ui.Document;
            var view = ui.ActiveView;
            // A second call restores the previous isolation first, so the saved overrides always
            // belong to one view.
            if (_in is not null) Restore();          // re-mark onto a new selection
            var isolate = footings.Where(id => doc.GetElement(id) is not null).ToList();
            if (isolate.Count == 0 || view is null || !view.IsValidObject) return;

            // What gets isolated: the footing, its own sub-elements, and its hosted rebars.
            var ids = new List<ElementId>(isolate);
            if (with is not null) ids.AddRange(with.Where(id => doc.GetElement(id) is not null));
            foreach (var id in isolate)
            {
                if (doc.GetElement(id) is not FamilyInstance fi) continue;
                ids.AddRange(fi.GetSubComponentIds());
                var host = RebarHostData.GetRebarHostData(fi);
                if (host is not null) ids.AddRange(host.GetRebarsInHost().Select(r => r.Id));
            }

            // The footings themselves go transparent, with a grey projection line
            // where none is set.
            using (var tx = new Transaction(doc, name + ": แสดงเฉพาะฐานที่เลือก โปร่งแสง (ชั่วคราว)"))
            {
                tx.Start();
                // Any existing hide or isolate mode is switched off first, so the new isolation
                // replaces it rather than nesting inside it.
                if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                view.IsolateElementsTemporary(ids);
                foreach (var id in isolate)
                {
                    var original = view.GetElementOverrides(id);
                    // The original overrides are saved before they are changed, so Restore can put
                    // them back exactly.
                    _before[id] = original;

                    var shaded = new OverrideGraphicSettings(original);
                    shaded.SetSurfaceTransparency(75);
                    // A line weight of zero or less means none is set; setting 1 keeps the
                    // transparent footing's edges visible.
                    if (original.ProjectionLineWeight <= 0) shaded.SetProjectionLineWeight(1);
                    if (!original.ProjectionLineColor.IsValid)
                        shaded.SetProjectionLineColor(new Color(0x9A, 0xA8, 0xB6));

                    view.SetElementOverrides(id, shaded);
                }
                tx.Commit();
            }

            _in = view;
        }

        public void Restore()
        {
            var view = _in;
            if (view is null) return;
            // The state is cleared before the transaction, so a failed restore is not retried
            // against the same view.
            _in = null;
            // A view that has since been deleted cannot be restored, so the saved overrides are
            // simply dropped.
            if (!view.IsValidObject) { _before.Clear(); return; }

            var doc = ui.Document;
            using (var tx = new Transaction(doc, name + ": แสดงทั้งหมด"))
            {
                tx.Start();
                if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                foreach (var (id, settings) in _before)
                    if (doc.GetElement(id) is not null)
                        view.SetElementOverrides(id, settings);
                _before.Clear();
                tx.Commit();
            }
        }
    }
}
