using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using static Autodesk.Revit.DB.ExternalService.ExternalServices;
using Obtalix.Core.GridLevels;

namespace Obtalix.Revit.App.Commands
{
    /// <summary>
    /// Live preview for Copy Grid&amp;Level: draws a thin ORANGE bar over every datum the user has
    /// ticked (not yet pasted), so it's obvious what "selected" means and the checkbox list isn't the
    /// only feedback. A DirectContext3D server: it only draws. The first render failure and each
    /// view's first build are logged.
    /// </summary>
    public sealed class DatumHighlight : IDirectContext3DServer
    {
        private readonly Document _document;
        private readonly Guid _id = Guid.NewGuid();
        private IReadOnlyList<LinkDatum> _datums = Array.Empty<LinkDatum>();
        private double _elevationBaseMm; // the link's offset from the host origin
        private bool _toldFail;

        // view id → its cached geometry (null = validated, nothing to draw) · told = logged once
        private readonly Dictionary<ElementId, (VertexBuffer vb, IndexBuffer ib, int quads, VertexFormat fmt, EffectInstance fx, Outline box)?> _built =
            new Dictionary<ElementId, (VertexBuffer, IndexBuffer, int, VertexFormat, EffectInstance, Outline)?>();
        private readonly HashSet<ElementId> _told = new HashSet<ElementId>();

        // bar width in paper mm across the sheet, multiplied by the view scale
        private const double PaperWidthMm = 1.2;
        /// <summary>
        /// This is 5 mm expressed in feet (5 / 304.8).
        /// </summary>
        private const double LiftFeet = 0.016404199475065617; // 5mm toward the viewer, out of the pick's way

        private DatumHighlight(Document document) { _document = document; }

        public static DatumHighlight Start(Document document)
        {
            var server = new DatumHighlight(document);
            var key = BuiltInExternalServices.DirectContext3DService;
            var multi = (MultiServerService)ExternalServiceRegistry.GetService(key);
            multi.AddServer(server);
            var active = multi.GetActiveServerIds();
            // The existing active servers are kept and ours is appended, so other DirectContext3D
            // servers keep drawing.
            active.Add(server._id);
            multi.SetActiveServers(active);
            return server;
        }

        public void Stop()
        {
            var multi = (MultiServerService)ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService);
            // The registration check lets Stop be called more than once without throwing.
            if (multi.IsRegisteredServerId(_id)) multi.RemoveServer(_id);
        }

        /// <summary>Refresh the marks — the datums the user currently has checked.</summary>
        public void Show(IReadOnlyList<LinkDatum> datums, double elevationBaseMm)
        {
            _datums = datums; _elevationBaseMm = elevationBaseMm;
            _built.Clear(); _told.Clear(); // rebuild for the new set (and re-log) — cheap at a few datums
        }

        // ─── IDirectContext3DServer ───

        public Guid GetServerId() => _id;
        public ExternalServiceId GetServiceId() => BuiltInExternalServices.DirectContext3DService;
        public string GetName() => "OBTALIX Copy Grid&Level ไฮไลต์";
        public string GetVendorId() => "KNWH";
        public string GetDescription() => "กริดและระดับในลิงก์ที่เลือกไว้ สีส้ม (ยังไม่ได้คัดลอก)";
        public string GetApplicationId() => "";
        public string GetSourceId() => "";
        public bool UsesHandles() => false;
        public bool UseInTransparentPass(View view) => false;

        /// <summary>
        /// Drawing is limited to plan and section views of this document while it is still valid
        /// and at least one datum is ticked.
        /// </summary>
        public bool CanExecute(View view) =>
            _datums.Count > 0 && _document.IsValidObject && ((Element)view).Document.Equals(_document) &&
            (view is ViewPlan || view is ViewSection);

        public Outline GetBoundingBox(View view) => Built(view)?.box;

        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            try
            {
                var b = Built(view);
                if (b is null) return;
                // FlushBuffer takes counts, not bytes: 4 vertices and 6 indices per quad, drawn as
                // 2 triangles each. With 3 strips that is 12 vertices, 18 indices and 6
                // primitives. These must stay in step with how the buffers are filled below.
                DrawContext.FlushBuffer(b.Value.vb, b.Value.quads * 4, b.Value.ib, b.Value.quads * 6,
                    b.Value.fmt, b.Value.fx, PrimitiveType.TriangleList, 0, b.Value.quads * 2);
            }
            catch (Exception ex)
            {
                // logged once only, so a failing render doesn't flood the log on every redraw
                if (!_toldFail) { _toldFail = true; Serilog.Log.Error(ex, "Copy Grid&Level highlight: render failed"); }
            }
        }

        private (VertexBuffer vb, IndexBuffer ib, int quads, VertexFormat fmt, EffectInstance fx, Outline box)? Built(View view)
        {
            // A cached null is returned as-is, meaning the view was already checked and has
            // nothing to draw.
            if (_built.TryGetValue(view.Id, out var cached)) return cached;

            var strips = Strips(view);
            if (_told.Add(view.Id))
                Serilog.Log.Information("Copy Grid&Level highlight: {View} ({Type}) — {Strips} strip(s) of {Datums}{First}",
                    ((Element)view).Name, view.ViewType, strips.Count, _datums.Count,
                    strips.Count > 0 ? $" · first {strips[0][0]} → {strips[0][1]}" : "");
            // A view with no strips is cached as null so it isn't rebuilt on every redraw.
            // RenderScene skips it and GetBoundingBox returns null for it. Show clears this cache.
            if (strips.Count == 0) return _built[view.Id] = null;

            // 4 vertices per strip in raw doc XYZ, two triangles to a quad
            var vb = new VertexBuffer(strips.Count * 4 * VertexPositionColored.GetSizeInFloats());
            // Map is given the same float count as the buffer's size. Each strip adds exactly 4
            // vertices, so the buffer fills exactly.
            vb.Map(strips.Count * 4 * VertexPositionColored.GetSizeInFloats());
            var vs = vb.GetVertexStreamPositionColored();
            foreach (var strip in strips)
                foreach (var p in strip)
                    vs.AddVertex(new VertexPositionColored(p, Orange));
            vb.Unmap();

            var ib = new IndexBuffer(strips.Count * 2 * IndexTriangle.GetSizeInShortInts());
            ib.Map(strips.Count * 2 * IndexTriangle.GetSizeInShortInts());
            var iss = ib.GetIndexStreamTriangle();
            for (int i = 0; i < strips.Count; i++)
            {
                int k = i * 4;
                iss.AddTriangle(new IndexTriangle(k, k + 1, k + 2));
                iss.AddTriangle(new IndexTriangle(k, k + 2, k + 3));
            }
            ib.Unmap();

            var all = strips.SelectMany(s => s).ToList();
            // The list is never empty here, because the case with no strips returned earlier.
            var box = new Outline(new XYZ(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)),
                                  new XYZ(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z)));
            return _built[view.Id] = (vb, ib, strips.Count,
                new VertexFormat(VertexFormatBits.PositionColored),
                new EffectInstance(VertexFormatBits.PositionColored), box);
        }

        /// <summary>Each datum as a thin quad (raw doc XYZ). Gridlines lie in the plan's view range;
        /// level lines sit on the elevation/section's crop plane.</summary>
        private List<XYZ[]> Strips(View view)
        {
            // model feet — view.Scale is the page scale (100 = 1:100) of the view
            static double F(double mm) => mm / 304.8;
            // ความหนาเส้น ≈ 1.2 มม. บนกระดาษ × มาตราส่วนของวิว (ส่วน 2 ฝั่ง)
            var half = F(PaperWidthMm * Math.Max(1, view.Scale)) / 2.0;
            var lift = view.ViewDirection.Normalize() * LiftFeet; // toward the viewer, out of the pick's way

            var strips = new List<XYZ[]>();
            foreach (var d in _datums)
            {
                (XYZ a, XYZ b)? seg = d.Kind switch
                {
                    LinkDatumKind.Grid when view is ViewPlan plan
                        => GridIn(plan, new XYZ(F(d.Start.X), F(d.Start.Y), 0), new XYZ(F(d.End.X), F(d.End.Y), 0)),
                    // level line inside an elevation/section: along the crop plane
                    LinkDatumKind.Level when view is ViewSection
                        => LevelIn(view, F(d.ElevationMm + _elevationBaseMm)),
                    _ => null
                };
                if (seg is null) continue;
                // stretch the whole bar across the line — perpendicular to the line, parallel to the view plane
                var dir = seg.Value.b - seg.Value.a;
                if (dir.IsZeroLength()) continue;
                // The side vector is zero when the line runs along the view direction, for example
                // a gridline seen end-on. That datum is skipped because no bar can be drawn across
                // it.
                var side = view.ViewDirection.CrossProduct(dir.Normalize());
                if (side.IsZeroLength()) continue;
                side = side.Normalize() * half;
                // Corner order a−side, b−side, b+side, a+side walks around the quad. This is what
                // lets the index pairs (k, k+1, k+2) and (k, k+2, k+3) cover it without the two
                // triangles crossing.
                strips.Add(new[] { seg.Value.a - side + lift, seg.Value.b - side + lift, seg.Value.b + side + lift, seg.Value.a + side + lift });
            }
            return strips;
        }

        /// <summary>The gridline placed just under the top of this plan's view range, or null when the
        /// plan has no level.</summary>
        private static (XYZ, XYZ)? GridIn(ViewPlan plan, XYZ start, XYZ end)
        {
            if (plan.GenLevel is null) return null;
            // The bar sits 0.1 ft (about 30 mm) below the top clip plane so it stays inside the view
            // range.
            var z = BoxPreview.TopClip(plan) - 0.1;
            return (new XYZ(start.X, start.Y, z), new XYZ(end.X, end.Y, z));
        }

        /// <summary>The level line across the elevation/section crop box's width, collapsed onto the
        /// plane through the view origin and pulled toward the viewer, or null without a crop box.</summary>
        private static (XYZ, XYZ)? LevelIn(View view, double elevation)
        {
            var box = view.CropBox;
            if (box is null) return null;
            var towardViewer = view.ViewDirection.Normalize();

            // crop-local → doc, collapsed onto the view's plane and pulled half a foot (plus the lift)
            // toward the viewer, so the bar doesn't draw inside/behind the geometry
            XYZ OnPlane(XYZ p) => p - towardViewer * (p - view.Origin).DotProduct(towardViewer) - towardViewer * 0.5 - towardViewer * LiftFeet;

            // The crop box's local X extents at local Y=0 and Z=0 give the bar's two ends in the
            // document. Their height is thrown away on the next line.
            var end = OnPlane(box.Transform.OfPoint(new XYZ(box.Min.X, 0, 0)));
            var down = OnPlane(box.Transform.OfPoint(new XYZ(box.Max.X, 0, 0)));
            // Z is replaced by the level's elevation in feet, so the pull toward the viewer only
            // survives in X and Y. That works because elevation and section view directions are
            // horizontal.
            return (new XYZ(end.X, end.Y, elevation), new XYZ(down.X, down.Y, elevation));
        }

        // ORANGE = "เลือกไว้แล้ว" (selected, not yet pasted)
        private static readonly ColorWithTransparency Orange = new ColorWithTransparency(210, 0x9a, 0x3a, 0);
    }
}
