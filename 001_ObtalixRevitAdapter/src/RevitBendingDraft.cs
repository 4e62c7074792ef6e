/*
 * Converts rebar elements into a bending detail drawn in a drafting view at 1:10. Sources flattens
 * single bars, bars in a system, and the members of area and path reinforcement into per-set
 * records. Sets groups those records and samples each bar's course, and Concrete boxes the hosts
 * around the bars. Draw hands the sets and boxes to the core layout, then finds or creates the
 * view through its stored record and clears it. It adds fills, strokes in batches, bubbles and
 * text, and stamps the Key signature last so UpToDate can compare it on the next run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;
using AsColour = Autodesk.Revit.DB.Color;

namespace Obtalix.Revit.Adapter;

public static class RevitBendingDraft
{
    // The detail scale: board millimetres are drawn ten times larger in a 1:10 view, so they
    // print at their own size.
    const int Scale = 10;
    /// <summary>
    /// Strokes created per transaction in Draw: 600 strokes, for example, run as three transactions
    /// of 250, 250 and 100.
    /// </summary>
    const int Batch = 250;

    // The real lengths: every member of every set, along its stored shape.
    sealed record Source(Element Element, int Count, double Each, ElementId Type, ElementId Shape,
        Func<int, IList<Curve>> At, IList<Curve> Straight, XYZ? Normal, string Name);

    /// <summary>
    /// Yields lazily, so a caller that walks it twice reads the model twice. Each is the average
    /// length per position in millimetres, and 4 positions over 12 m total give 3000 mm.
    /// Math.Max(1, ...) keeps a set with zero positions from dividing by zero. Elements of any
    /// other kind yield nothing.
    /// </summary>
    static IEnumerable<Source> Sources(Document document, IEnumerable<Element> elements)
    {
        foreach (var element in elements)
        {
            if (element is Rebar bar)
            {
                // At(index) returns the model-placed centreline of one position with all three
                // flags false, so bends stay in. Straight asks for position 0 with the third flag
                // set, giving the sharp-cornered sides that Sets turns into the outline. The
                // normal is known only for shape-driven bars and is null otherwise.
                yield return new Source(bar, bar.NumberOfBarPositions,
                    Units.ToMillimetres(bar.TotalLength / Math.Max(1, bar.NumberOfBarPositions)),
                    bar.GetTypeId(), bar.GetShapeId(),
                    index => bar.GetTransformedCenterlineCurves(false, false, false,
                        MultiplanarOption.IncludeOnlyPlanarCurves, index),
                    bar.GetCenterlineCurves(false, false, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0),
                    bar.IsRebarShapeDriven() ? bar.GetShapeDrivenAccessor().Normal : null, Name(bar));
                continue;
            }

            if (element is RebarInSystem loose)
            {
                // A bar in a system takes its name from the mark of the owning area or path
                // system, or an empty string when either is missing.
                yield return new Source(loose, loose.NumberOfBarPositions,
                    Units.ToMillimetres(loose.TotalLength / Math.Max(1, loose.NumberOfBarPositions)),
                    loose.GetTypeId(), loose.RebarShapeId,
                    index => loose.GetTransformedCenterlineCurves(false, false, false, index),
                    loose.GetCenterlineCurves(false, false, true), loose.Normal,
                    document.GetElement(loose.SystemId)?.get_Parameter(
                        BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "");
                continue;
            }

            if (element is AreaReinforcement area)
            {
                // Area and path reinforcement contribute their bars-in-system through recursion,
                // which lands in the RebarInSystem branch.
                foreach (var source in Sources(document, area.GetRebarInSystemIds().Select(document.GetElement).OfType<Element>()))
                    yield return source;
                continue;
            }

            if (element is PathReinforcement path)
                foreach (var source in Sources(document, path.GetRebarInSystemIds().Select(document.GetElement).OfType<Element>()))
                    yield return source;
        }

        // Keeps the text after the first " · " separator, which is three characters long, hence
        // cut + 3. A mark "B · 07" names the set "07", a mark without the separator is used whole,
        // and a missing mark gives an empty string.
        static string Name(Rebar bar) =>
            bar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() is { } mark && mark.IndexOf(" · ", StringComparison.Ordinal) is var cut and >= 0
                ? mark[(cut + 3)..] : bar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
    }

    // A signature of the bars: each one's id, type name, count and length, in a stable order.
    public static string Key(Document document, IEnumerable<Element> elements) =>
        string.Join(";", Sources(document, elements).OrderBy(x => x.Element.UniqueId, StringComparer.Ordinal)
            .Select(x => $"{x.Element.UniqueId}:{document.GetElement(x.Type)?.Name}:{x.Count}:{Math.Round(x.Each)}"));

    // Each generated set as the core sees it: count, shape, diameter and the length the estimate
    // took for it, with every bar's own course for the dimensions. Sets of one shape stay one set
    // when the length differs only by fabrication tolerance.
    public static IReadOnlyList<BendingDraft.Set> Sets(Document document, IEnumerable<Element> elements)
    {
        // Groups keep first-seen order and are matched by a linear search. Set indices, and with
        // them the per-set colours, therefore follow the order the elements arrive in. Rep is the
        // first source of each group.
        var groups = new List<(string Key, Source Rep, int Total, List<IReadOnlyList<BendingDraft.Pt>> Courses)>();
        foreach (var source in Sources(document, elements))
        {
            // Sets merge when type, shape, length in 5 mm steps and name all match: 2998 and 3002
            // mm both give 600, while 3003 mm gives 601. Math.Round rounds halves to even, so
            // 3002.5 mm gives 600.
            var key = $"{source.Type.Value}|{source.Shape.Value}|{Math.Round(source.Each / 5)}|{source.Name}";
            var courses = new List<IReadOnlyList<BendingDraft.Pt>>();
            for (var i = 0; i < source.Count; i++)
            {
                // Each position is tessellated into points in millimetres. A point within 0.5 mm
                // of the last kept one is dropped, which removes the repeated point where
                // consecutive curves join.
                var course = new List<BendingDraft.Pt>();
                foreach (var curve in source.At(i))
                    foreach (var p in curve.Tessellate())
                        if (course.Count == 0 || Distance(course[^1], Pt(p)) > 0.5)
                            course.Add(Pt(p));
                // A course with fewer than two points is left out, yet Total still counts that
                // position.
                if (course.Count > 1) courses.Add(course);
            }

            var index = groups.FindIndex(g => g.Key == key);
            if (index < 0) groups.Add((key, source, source.Count, courses));
            else
            {
                var g = groups[index];
                // Merging adds the counts and appends the courses, while the representative stays
                // the first source. Its length, name, outline and normal therefore stand for the
                // whole group.
                groups[index] = (key, g.Rep, g.Total + source.Count, g.Courses.Concat(courses).ToList());
            }
        }

        // The outline uses only the representative's straight Line sides: the first side's start,
        // a corner between each pair of neighbours, and the last side's end. Three sides give four
        // points, arcs are ignored, and no sides give an empty outline.
        return groups.Select(g =>
        {
            var source = g.Rep;
            var straight = source.Straight.OfType<Line>().ToList();
            var points = new List<BendingDraft.Pt>();
            if (straight.Count > 0)
            {
                points.Add(Pt(straight[0].GetEndPoint(0)));
                for (var i = 1; i < straight.Count; i++)
                    points.Add(Pt(Corner(straight[i - 1], straight[i])));
                points.Add(Pt(straight[^1].GetEndPoint(1)));
            }

            // Type name and nominal diameter in millimetres come from the bar type, or an empty
            // name and 0 when the type is not a RebarBarType. The normal is a direction, so it is
            // passed without the feet-to-millimetre conversion.
            return new BendingDraft.Set(
                source.Type is { } id && document.GetElement(id) is RebarBarType bar ? bar.Name : "",
                source.Type is { } barId && document.GetElement(barId) is RebarBarType b2 ? Units.ToMillimetres(b2.BarNominalDiameter) : 0,
                g.Total, source.Each, source.Name, points,
                source.Normal is { } normal ? Pt(normal, false) : null, g.Courses);
        }).ToList();
    }

    // The hosts' bounding boxes, clipped to the bars' extent plus a 100 mm margin, as box edges.
    public static IReadOnlyList<(BendingDraft.Pt A, BendingDraft.Pt B)> Concrete(IEnumerable<Element> hosts,
        IReadOnlyList<BendingDraft.Set> sets)
    {
        // Bar points are in millimetres while bounding boxes are in feet, so the padded extent is
        // converted back to feet before clipping. With no bar points the list stays empty.
        var segments = new List<(BendingDraft.Pt, BendingDraft.Pt)>();
        var barPoints = sets.SelectMany(s => s.Bars.SelectMany(b => b)).ToList();
        if (barPoints.Count == 0) return segments;
        var margin = Units.ToFeet(100);
        var min = new XYZ(Units.ToFeet(barPoints.Min(p => p.X)) - margin, Units.ToFeet(barPoints.Min(p => p.Y)) - margin, Units.ToFeet(barPoints.Min(p => p.Z)) - margin);
        var max = new XYZ(Units.ToFeet(barPoints.Max(p => p.X)) + margin, Units.ToFeet(barPoints.Max(p => p.Y)) + margin, Units.ToFeet(barPoints.Max(p => p.Z)) + margin);

        foreach (var host in hosts)
        {
            if (host.get_BoundingBox(null) is not { } box) continue;
            var lo = new XYZ(Math.Max(box.Min.X, min.X), Math.Max(box.Min.Y, min.Y), Math.Max(box.Min.Z, min.Z));
            var hi = new XYZ(Math.Min(box.Max.X, max.X), Math.Min(box.Max.Y, max.Y), Math.Min(box.Max.Z, max.Z));
            // A host that misses the padded extent, or only touches it on a face, leaves a zero or
            // negative span on some axis and draws nothing.
            if (lo.X >= hi.X || lo.Y >= hi.Y || lo.Z >= hi.Z) continue;

            // The bits of i pick the corner: bit 0 for X, bit 1 for Y and bit 2 for Z, so 5
            // (binary 101) is (hi.X, lo.Y, hi.Z). Each listed pair differs in one bit, giving four
            // edges along X, four along Y and four along Z.
            XYZ Corner(int i) => new(i % 2 == 0 ? lo.X : hi.X, (i / 2) % 2 == 0 ? lo.Y : hi.Y, i / 4 == 0 ? lo.Z : hi.Z);
            (int, int)[] edges = [(0,1),(2,3),(4,5),(6,7),(0,2),(1,3),(4,6),(5,7),(0,4),(1,5),(2,6),(3,7)];
            foreach (var (a, b) in edges) segments.Add((Pt(Corner(a)), Pt(Corner(b))));
        }

        return segments;
    }

    // A drafting view dressed as the shop paper -- one cut drawing per partition, found by the
    // record stored on it.
    public static ViewDrafting? ViewOf(Document document, string partition) =>
        new FilteredElementCollector(document).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
            .FirstOrDefault(v => ManagedElementStorage.Read(v) is { Purpose: "bending-draft" } record && record.Source == partition);

    /// <summary>
    /// Null means no view exists. False covers both a view stamped with another key and a view with
    /// no readable record.
    /// </summary>
    public static bool? UpToDate(View? view, string key) =>
        view is null ? null : ManagedElementStorage.Read(view)?.Detail == "bending:" + key;

    public static ViewDrafting Draw(Document document, string partition, IReadOnlyList<Element> bars,
        IEnumerable<Element> hosts, string key)
    {
        // The sets drive both the layout and the Look overrides, whose set index points into this
        // list.
        var sets = Sets(document, bars);
        var drawing = BendingDraft.Draw(sets, Concrete(hosts, sets));
        ViewDrafting? view = null;
        var pens = new Dictionary<BendingDraft.Pen, GraphicsStyle>();
        var solid = LinePatternElement.GetSolidPatternId();
        var looks = new Dictionary<(int, BendingDraft.Pen), OverrideGraphicSettings>();

        // Runs the work inside the caller's open transaction when there is one. Otherwise it wraps
        // the work in a transaction of its own that commits at the end.
        void Face(Action work)
        {
            if (document.IsModifiable) { work(); return; }
            using var transaction = new Transaction(document, "Bending Detail");
            transaction.Start();
            var options = transaction.GetFailureHandlingOptions();
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);
            work();
            transaction.Commit();
        }

        // The bar's own colour per set, so a multi-set storey separates at a glance.
        OverrideGraphicSettings? Look(int set, BendingDraft.Pen pen)
        {
            // Only shape, mini, assembly and thin strokes that belong to a set get a colour
            // override; a negative set, or a faint or concrete pen, keeps its line style's grey.
            // Results are cached per set and pen. The weight is 5 for shape, 3 for mini, the
            // diameter's weight for assembly and 2 for thin.
            if (set < 0 || pen != BendingDraft.Pen.Shape && pen != BendingDraft.Pen.Mini && pen != BendingDraft.Pen.Assembly && pen != BendingDraft.Pen.Thin) return null;
            if (looks.TryGetValue((set, pen), out var existing)) return existing;
            var weight = pen == BendingDraft.Pen.Shape ? 5 : pen == BendingDraft.Pen.Mini ? 3 : pen == BendingDraft.Pen.Assembly ? BendingDraft.Weight(sets[set].Diameter) : 2;
            var (r, g, b) = BendingDraft.Colour(set);
            return looks[(set, pen)] = new OverrideGraphicSettings().SetProjectionLineColor(new AsColour(r, g, b)).SetProjectionLineWeight(weight).SetProjectionLinePatternId(solid);
        }

        Face(() =>
        {
            // A new view gets a record with purpose bending-draft and the partition as its source,
            // which is what ViewOf matches later. An existing view has every element it owns
            // deleted, so the drawing starts blank.
            view = ViewOf(document, partition);
            if (view is null)
            {
                // The first drafting view family type is used; First throws when the document has
                // none.
                var type = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.Drafting);
                view = ViewDrafting.Create(document, type.Id);
                ManagedElementStorage.Write(view, new ManagedElementRecord(KhElementIds.New(), view.UniqueId, "bending-draft", null, partition, null));
            }
            else
            {
                var old = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType()
                    .Where(e => e.OwnerViewId == view.Id).Select(e => e.Id).ToList();
                if (old.Count > 0) document.Delete(old);
            }

            // The published scale, and a sheet name that stays the partition's own and is kept
            // unique doc-wide (Revit refuses a clash with another sheet or view).
            view.Scale = Scale;
            var wanted = partition + "_BENDING DETAIL(รายละเอียดตัดเหล็ก)";
            // Other views' names are gathered with this view excluded, so it may keep its own
            // name. If the wanted name is taken, suffixes start at (2) and count up until one is
            // free.
            if (view.Name != wanted)
            {
                var taken = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                    .Where(v => v.Id != view.Id).Select(v => v.Name).ToHashSet();
                var name = wanted;
                for (var n = 2; taken.Contains(name); n++) name = $"{wanted} ({n})";
                view.Name = name;
            }

            // The styles are fetched or created, and their colour and weight are reset on each
            // draw. Shape and mini share one style, and Look adds the per-set colour on top.
            var bar = Style(document, "Bending Bar(เหล็กตัด)", new AsColour(0, 0, 0), 5);
            pens[BendingDraft.Pen.Shape] = bar;
            pens[BendingDraft.Pen.Mini] = bar;
            pens[BendingDraft.Pen.Assembly] = Style(document, "Bending Assembly(เหล็กประกอบ)", new AsColour(0, 0, 0), 12);
            pens[BendingDraft.Pen.Faint] = Style(document, "Bending Faint(เหล็กจาง)", new AsColour(200, 206, 212), 1);
            pens[BendingDraft.Pen.Concrete] = Style(document, "Bending Concrete(ขอบคอนกรีต)", new AsColour(160, 168, 176), 1);
            pens[BendingDraft.Pen.Thin] = Style(document, "Bending Line(เส้นกรอบ)", new AsColour(40, 40, 40), 1);

            // A bending head is a solid filled drafting region -- a rectangle of the palette
            // colour -- drawn before the lines so they lie over it.
            if (drawing.Fills.Count > 0)
            {
                var type = BandType(document);
                foreach (var block in drawing.Fills)
                {
                    var loop = new CurveLoop();
                    // Block X and Y are its top-left corner on the board with y up. The rectangle
                    // runs right by W and down by H, traced around its four corners in order.
                    XYZ[] c = [Pt(block.X, block.Y), Pt(block.X + block.W, block.Y), Pt(block.X + block.W, block.Y - block.H), Pt(block.X, block.Y - block.H)];
                    for (var i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
                    FilledRegion.Create(document, type, view.Id, [loop]);
                }
            }
        });

        // Every stroke is its own detail curve; strokes shorter than Revit's tolerance are left out.
        var shortest = document.Application.ShortCurveTolerance;
        // Batched: every batch commits on its own.
        for (var from = 0; from < drawing.Lines.Count; from += Batch)
            Face(() =>
            {
                // The loop variable is captured here. This works because Face runs the lambda at
                // once, before from advances.
                foreach (var stroke in drawing.Lines.Skip(from).Take(Batch))
                {
                    var start = Pt(stroke.X1, stroke.Y1);
                    if (start.DistanceTo(Pt(stroke.X2, stroke.Y2)) <= shortest) continue;
                    var curve = document.Create.NewDetailCurve(view, Line.CreateBound(start, Pt(stroke.X2, stroke.Y2)));
                    curve.LineStyle = pens[stroke.Pen];
                    // The view is set by now, because the first Face always assigns it.
                    if (Look(stroke.Set, stroke.Pen) is { } look) view!.SetElementOverrides(curve.Id, look);
                }
            });

        Face(() =>
        {
            // A bubble is a circle of two detail arcs in the frame pen.
            foreach (var bubble in drawing.Bubbles)
            {
                var radius = Units.ToFeet(32);
                var line = pens[BendingDraft.Pen.Thin];
                // The full circle is made of two half arcs, 0 to π and π to 2π, in the XY plane
                // around the scaled bubble centre. The 32 mm radius is converted to feet without
                // the board scale.
                foreach (var (start, end) in new[] { (0.0, Math.PI), (Math.PI, 2 * Math.PI) })
                {
                    var curve = document.Create.NewDetailCurve(view, Arc.Create(Pt(bubble.X, bubble.Y), radius, start, end, XYZ.BasisX, XYZ.BasisY));
                    curve.LineStyle = line;
                    if (Look(bubble.Set, BendingDraft.Pen.Thin) is { } look) view!.SetElementOverrides(curve.Id, look);
                }
            }

            var normal = TextType(document, false);
            var heavy = TextType(document, true);
            // Bold labels use the heavy type. Left and Right map directly and every other
            // alignment is centred, with the bottom of the text on the label's point.
            foreach (var label in drawing.Texts)
                TextNote.Create(document, view!.Id, Pt(label.X, label.Y), label.Words, new TextNoteOptions(label.Bold ? heavy : normal)
                {
                    HorizontalAlignment = label.Align == BendingDraft.Align.Left ? HorizontalTextAlignment.Left : label.Align == BendingDraft.Align.Right ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Center,
                    VerticalAlignment = VerticalTextAlignment.Bottom
                });

            // The key is stamped last. When strokes commit in separate transactions and a later
            // one fails, the old or missing key keeps UpToDate from reporting the view as current.
            if (ManagedElementStorage.Read(view!) is { } record) ManagedElementStorage.Write(view!, record with { Detail = "bending:" + key });
        });

        return view!;
    }

    // A named line style per pen: a subcategory of Lines carrying its colour and projection weight.
    internal static GraphicsStyle Style(Document document, string name, AsColour colour, int weight)
    {
        // The subcategory is found by exact name or created. Colour and projection weight are
        // written on every call, so an existing style picks up the values passed here.
        var lines = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        var category = lines.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == name)
            ?? document.Settings.Categories.NewSubcategory(lines, name);
        category.LineColor = colour;
        category.SetLineWeight(weight, GraphicsStyleType.Projection);
        return category.GetGraphicsStyle(GraphicsStyleType.Projection);
    }

    // The head's Region type: a solid light-blue drafting fill with no mask.
    internal static ElementId BandType(Document document)
    {
        // A missing head type is duplicated from the first filled region type in the document,
        // which must exist for First to succeed. The solid pattern is the first fill pattern
        // flagged as solid, and the fill and colour are written on every call.
        var all = new FilteredElementCollector(document).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
        var type = all.FirstOrDefault(t => t.Name == "Bending Head(หัวตารางตัดเหล็ก)") ?? (FilledRegionType)all.First().Duplicate("Bending Head(หัวตารางตัดเหล็ก)");
        var solid = new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().First(f => f.GetFillPattern().IsSolidFill);
        type.ForegroundPatternId = solid.Id;
        type.ForegroundPatternColor = new AsColour(232, 240, 250);
        type.BackgroundPatternId = ElementId.InvalidElementId;
        type.IsMasking = false;
        return type.Id;
    }

    // The text type for labels, regular or bold, 2.5 mm high.
    internal static ElementId TextType(Document document, bool bold)
    {
        // A missing type is duplicated from the first text note type, then font, size, width,
        // background, box and bold are written on every call. Each setter is skipped when its
        // parameter is absent. The size is 2.5 mm converted to feet, with no board scale.
        var name = bold ? "Bending 2.5mm Bold(ตัวอักษรตัดเหล็ก)" : "Bending 2.5mm(ตัวอักษรตัดเหล็ก)";
        var all = new FilteredElementCollector(document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        var type = all.FirstOrDefault(t => t.Name == name) ?? (TextNoteType)all.First().Duplicate(name);
        type.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set("Arial Unicode MS");
        type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(Units.ToFeet(2.5));
        type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(1.0);
        type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
        type.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY)?.Set(0);
        type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(bold ? 1 : 0);
        return type.Id;
    }

    // Where two straight sides meet: the midpoint of their closest approach, or the first side's
    // end when they run parallel.
    internal static XYZ Corner(Line a, Line b)
    {
        // Treats both sides as infinite lines and solves for cs on a and t on b, the parameters of
        // their closest points. With unit directions the denominator is 1 minus the squared cosine
        // of the angle between them. For a from (0,0,0) along X and b from (1,0,0) along Y, w is
        // (-1,0,0), cs is 1 and t is 0, so both points and their midpoint are (1,0,0).
        var p = a.GetEndPoint(0);
        var q = a.Direction;
        var r = b.GetEndPoint(0);
        var w = p - r;
        var s = q.DotProduct(q);
        var e = q.DotProduct(b.Direction);
        var f = b.Direction.DotProduct(b.Direction);
        var d = q.DotProduct(w);
        var denominator = s * f - e * e;
        if (Math.Abs(denominator) < 1e-9) return a.GetEndPoint(1);
        var cs = (e * w.DotProduct(b.Direction) - f * d) / denominator;
        var t = (s * w.DotProduct(b.Direction) - e * d) / denominator;
        return (p + q * cs + (r + b.Direction * t)) / 2;
    }

    /// <summary>
    /// Converts model feet to board millimetres for positions; mm false leaves a direction vector
    /// as it is.
    /// </summary>
    static BendingDraft.Pt Pt(XYZ p, bool mm = true) => mm
        ? new BendingDraft.Pt(Units.ToMillimetres(p.X), Units.ToMillimetres(p.Y), Units.ToMillimetres(p.Z))
        : new BendingDraft.Pt(p.X, p.Y, p.Z);

    /// <summary>
    /// Straight-line distance in whatever unit the points carry, which is millimetres in Sets.
    /// </summary>
    static double Distance(BendingDraft.Pt a, BendingDraft.Pt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    // Board coordinates (millimetres, x right, y up) to model feet at the board's own scale.
    static XYZ Pt(double x, double y) => new(Units.ToFeet(x * Scale), Units.ToFeet(y * Scale), 0);
}
