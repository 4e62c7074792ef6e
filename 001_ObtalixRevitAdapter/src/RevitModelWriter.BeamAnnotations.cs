/*
 * Adds annotations to a beam's Revit views and sheets: bar weights, per-point bar signatures,
 * tie-spacing dimensions, marks on main bars, stacked bending details, schedule layout,
 * title-block lookup and section views. The drawing methods work from a list of BarInfo in
 * millimetres along the beam, and an E callback turns an (x, z) pair into a model point. All of
 * them write through the shared _document. Failed Revit calls are recorded in SheetNotes and the
 * work goes on. Bends must regenerate the document before it can read back the sizes of the
 * details it placed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;
using RevitElement = Autodesk.Revit.DB.Element;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>Steel kg from bar length and diameter: unit weight 0.00617·d²(mm).</summary>
    double Kg(Rebar bar)
    {
        // The length parameter is read in feet and converted to metres; a missing parameter counts
        // as 0, which makes the weight 0.
        double metres = Units.ToMillimetres(bar.get_Parameter(BuiltInParameter.REBAR_ELEM_LENGTH)
            ?.AsDouble() ?? 0d) / 1000d;
        // If the bar's type is not a RebarBarType, d stays 0 and so does the weight. Example: a 6
        // m bar of 12 mm gives 6 × 0.00617 × 144 ≈ 5.33 kg.
        double d = _document.GetElement(bar.GetTypeId()) is RebarBarType type
            ? Units.ToMillimetres(type.BarNominalDiameter) : 0d;
        return metres * 0.00617 * d * d;
    }

    /// <summary>What a dimension segment should read: the mains over its span,
    /// plus a tie marker if that point lies under this line's ties.</summary>
    string Signature(IReadOnlyList<BarInfo> info, double x)
    {
        List<string> parts = new();

        foreach (BarInfo bv in info)
        {
            // A missing type element gives an empty name rather than an exception.
            string type = _document.GetElement(bv.Bar.GetTypeId())?.Name ?? "";
            if (bv.Tie)
            {
                // A tie covers x up to half a spacing beyond either end. With From 0, To 1000 and
                // spacing 150, x = 1070 is covered and x = 1080 is not.
                if (bv.From - bv.Spacing / 2 <= x && bv.To + bv.Spacing / 2 >= x)
                {
                    parts.Add("tie:" + type + ":" + Math.Round(bv.Spacing));
                }
            }
            else if (bv.From <= x && bv.To >= x)
            {
                parts.Add(bv.Words + ":" + type + ":" + bv.Bar.NumberOfBarPositions);
            }
        }

        // Parts are sorted ordinally, so two points covered by the same bars give equal strings
        // whatever the order of info.
        return string.Join("|", parts.OrderBy(p => p, StringComparer.Ordinal));
    }

    /// <summary>
    /// Spacing dimensions between tie dividers: one dimension across every tie
    /// span of the line, each segment labelled with its ties' count and spacing.
    /// </summary>
    void TieZones(View view, IReadOnlyList<BarInfo> info, Func<double, double, XYZ> E,
                  double z, Autodesk.Revit.DB.DimensionType? dim)
    {
        // Ties of 1 mm or less are dropped, and the rest are ordered along the beam.
        List<BarInfo> ties = info.Where(b => b.Tie && b.To - b.From > 1).OrderBy(b => b.From).ToList();
        if (ties.Count == 0) return;

        // Dividers extend a short way past the dimension line.
        const double extend = 1d;

        List<double> stops = ties.SelectMany(b => new[] { b.From, b.To }).OrderBy(x => x).ToList();

        List<double> xs = new();
        // A stop within 5 mm of the last kept divider is merged into it, so zones that meet share
        // a divider: stops 0, 1000, 1003, 2000 give dividers 0, 1000, 2000.
        foreach (double x in stops) if (xs.Count == 0 || x - xs[xs.Count - 1] > 5) xs.Add(x);
        // A dimension needs at least two references.
        if (xs.Count < 2) return;

        int scale = view.Scale;

        // The divider lines reach extend × scale on either side of z, so they keep the same sheet
        // length at any view scale (±50 at 1:50).
        List<DetailCurve> line = xs.Select(x => Invisible(view,
            E(x, z - extend * scale), E(x, z + extend * scale))).ToList();
        ReferenceArray refs = new();
        foreach (DetailCurve d in line) refs.Append(d.GeometryCurve.Reference);

        Dimension dimension = _document.Create.NewDimension(view, Line.CreateBound(
            E(xs[0], z), E(xs[xs.Count - 1], z)), refs, dim);

        if (dimension.NumberOfSegments == 0) return;

        for (int i = 0; i < dimension.NumberOfSegments; i++)
        {
            // Segment i is taken as running from divider i to divider i + 1.
            double until = xs[i + 1], from = xs[i];

            // The 6 mm tolerance is wider than the 5 mm merge, so a tie ending at 1003 still
            // matches the merged divider at 1000.
            BarInfo? bar = ties.FirstOrDefault(b =>
                Math.Abs(b.From - from) < 6 && Math.Abs(b.To - until) < 6);
            if (bar is null) continue;   // plain divider run — Revit labels it itself

            ManagedElementRecord? rec = ManagedElementStorage.Read(bar.Bar);
            // The grade is the third '|' field of the stored side text; a missing record, side or
            // field leaves it null.
            string? tieGrade = rec?.Side?.Split('|').ElementAtOrDefault(2);
            // A segment with 7 positions at spacing 150 reads "6@150" after the grade, and the
            // count never drops below 1.
            int count = Math.Max(1, bar.Bar.NumberOfBarPositions - 1);
            try
            {
                // If Revit rejects the override, the exception is swallowed and the segment keeps
                // its own text.
                dimension.Segments[i].Above = (tieGrade is null ? "" : tieGrade + " ") +
                    count + "@" + bar.Spacing.ToString("0");
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
    }

    /// <summary>One mark per bar group over each span, top bars above the line
    /// and bottom bars below it.</summary>
    void TagMains(View view, IReadOnlyList<BarInfo> info, Obtalix.Core.Rebar.BmLine line,
                  Func<double, double, XYZ> E, int scale)
    {
        // Line.Spans is the single definition of what counts as a span.
        IReadOnlyList<(double From, double To)> spans = line.Spans;
        // This text type is used only when Label falls back to a text note.
        ElementId textType = TagText();

        for (int j = 0; j < spans.Count; j++)
        {
            double from = spans[j].From, to = spans[j].To;
            // Counts of marks already placed above (true) and below (false) in this span, used to
            // step each new mark away from the last.
            Dictionary<bool, int> stack = new() { [true] = 0, [false] = 0 };

            // Only main bars that overlap the span by more than 100 mm are marked. Of each (words,
            // type, count) group, the bar with the longest overlap is kept. Top bars come first,
            // then by words.
            foreach (BarInfo bv in info
                .Where(b => !b.Tie && Math.Min(to, b.To) - Math.Max(from, b.From) > 100)
                .GroupBy(b => (b.Words, b.Bar.GetTypeId().Value, b.Bar.NumberOfBarPositions))
                .Select(g => g.OrderByDescending(x =>
                    Math.Min(to, x.To) - Math.Max(from, x.From)).First())
                .OrderBy(b => b.Top ? 0 : 1).ThenBy(b => b.Words, StringComparer.Ordinal))
            {
                bool top = bv.Top;
                int at = stack[top]++;
                // In a 0–6000 span, top marks go at 1800, 2700 and so on, and bottom marks at
                // 3600, 2700 and so on. Each mark is then kept 50 mm inside its own bar.
                double x = from + (to - from) * (top ? 0.30 + 0.15 * at : 0.60 - 0.15 * at);
                x = Math.Clamp(x, bv.From + 50, bv.To - 50);

                // The leader ends on the bar at the bar's own height.
                XYZ head = BarLeaderPoint(view, bv.Bar, E(x, bv.At.z));
                // Top text climbs 5 × scale per mark above the beam height H, and bottom text
                // sinks by the same step below zero.
                double up = top ? line.H + (14 + 5 * at) * scale : -(27 + 5 * at) * scale;
                Label(view, bv.Bar, bv.Words, head,
                    E(x + 3 * scale, up), E(x + 5 * scale, up), textType);
            }
        }
    }

    /// <summary>
    /// Places a bending detail for each main bar, layer by layer, packs each
    /// layer's details into rows that don't overlap, and returns the top of the
    /// symbols and the lowest point they reach.
    /// </summary>
    (double SymbolTop, double ClutterFloor) Bends(View view, IReadOnlyList<BarInfo> info,
        RevitBeamRebar.Read read, Obtalix.Core.Rebar.BmLine line, int scale)
    {
        RebarBendingDetailType type = BeamBendingType();
        Transform inverse = read.Frame.Inverse;
        // The running depth is shared by all layers, so each layer's rows sit below the previous
        // layer's rows.
        double offset = -38 * scale;

        // Layers are drawn in this order: plain top, extra top, extra bottom, plain bottom.
        Func<BarInfo, bool>[] layers =
        {
            b => b.Top && !Extra(b),  b => b.Top && Extra(b),
            b => !b.Top && Extra(b),  b => !b.Top && !Extra(b),
        };

        for (int i = 0; i < layers.Length; i++)
        {
            Func<BarInfo, bool> layer = layers[i];
            List<(RevitElement Symbol, BarInfo Bar)> made = new();

            // Within a layer the bars go left to right, and the longer bar comes first when two
            // start at the same point.
            foreach (BarInfo bar in info
                .Where(b => !b.Tie && layer(b))
                .OrderBy(b => b.From).ThenByDescending(b => b.To - b.From))
            {
                try
                {
                    // Each detail starts at the bar's From and the current depth. A bar whose
                    // detail Revit refuses is noted in SheetNotes and skipped.
                    RevitElement sym = RebarBendingDetail.Create(_document, view.Id, bar.Bar.Id,
                        0, type, read.Frame.OfPoint(new XYZ(Units.ToFeet(bar.From), 0, Units.ToFeet(offset))), 0);
                    made.Add((sym, bar));
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                {
                    SheetNotes.Add($"bending detail {bar.Bar.Id.Value}: {ex.Message}");
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    SheetNotes.Add($"bending detail {bar.Bar.Id.Value}: {ex.Message}");
                }
            }

            if (made.Count == 0)
            {
                continue;
            }

            // Settle the placed symbols before reading them back.
            _document.Regenerate();

            // Pack the symbols into the lowest rows whose horizontal extents are
            // disjoint, then move each row below the previous one.
            List<List<(double A, double B)>> occupied = new();
            List<double> heights = new();
            List<(Autodesk.Revit.DB.Element Symbol, double Start, double Low, int Row)> placed = new();

            foreach ((Autodesk.Revit.DB.Element symbol, BarInfo bar) in made)
            {
                // A symbol with no box in this view is skipped and stays where it was created.
                BoundingBoxXYZ? box = symbol.get_BoundingBox(view);
                if (box is null)
                {
                    continue;
                }

                // Extents in the bar's own frame.
                List<XYZ> corners = new double[] { box.Min.X, box.Max.X }
                    .SelectMany(x => new double[] { box.Min.Y, box.Max.Y },
                        (x, y) => new { x, y })
                    .SelectMany(a => new double[] { box.Min.Z, box.Max.Z },
                        (a, z) => inverse.OfPoint(box.Transform.OfPoint(new XYZ(a.x, a.y, z)))).ToList();
                // All eight box corners are taken into the beam frame, so the extents are along
                // the beam (X) and up it (Z) in millimetres.
                double a0 = Units.ToMillimetres(corners.Min(p => p.X));
                double a1 = Units.ToMillimetres(corners.Max(p => p.X));
                double z0 = Units.ToMillimetres(corners.Min(p => p.Z));
                double z1 = Units.ToMillimetres(corners.Max(p => p.Z));
                // Moving by start puts the symbol's left edge at bar.From.
                double start = bar.From - a0;

                double gap = 4 * scale;
                // A symbol takes the first row where it clears every existing extent by gap. At
                // 1:50 (gap 200), [3100, 5000] cannot join a row holding [0, 3000], but [3300,
                // 5000] can.
                int row = occupied.FindIndex(r =>
                    r.All(o => a1 + start + gap < o.A || a0 + start - gap > o.B));
                if (row < 0)
                {
                    occupied.Add(new List<(double A, double B)>());
                    heights.Add(0);
                    row = occupied.Count - 1;
                }
                occupied[row].Add((a0 + start, a1 + start));
                // A row is as tall as its tallest symbol.
                heights[row] = Math.Max(heights[row], z1 - z0);
                placed.Add((symbol, start, z0, row));
            }

            List<double> bottoms = new();
            for (int k = 0; k < occupied.Count; k++)
            {
                // Each row gets 2 × scale of space above and below. Starting at -1900 at 1:50 with
                // heights 600 and 400, the bottoms are -2600 and -3200 and the depth ends at
                // -3300.
                offset -= 2 * scale;
                bottoms.Add(offset - heights[k]);
                offset -= heights[k] + 2 * scale;
            }

            foreach ((Autodesk.Revit.DB.Element symbol, double start, double low, int row) in placed)
            {
                // The move shifts the symbol along by start and drops its lowest point onto its
                // row's bottom.
                symbol.Location.Move(read.Frame.OfVector(new XYZ(Units.ToFeet(start), 0, Units.ToFeet(bottoms[row] - low))));
            }
        }

        // A layer with no symbols leaves the depth as it was. With nothing placed at all, the
        // floor is -40 × scale.
        return (line.H + 26 * scale, offset - 2 * scale);
    }

    /// <summary>The bend-detail type beam bends use, made from a realistic type
    /// when missing, with any tag type on it cleared.</summary>
    RebarBendingDetailType BeamBendingType()
    {
        List<RebarBendingDetailType> types = new FilteredElementCollector(_document)
            .OfClass(typeof(RebarBendingDetailType)).Cast<RebarBendingDetailType>().ToList();
        // The type is found by its fixed name. If it is missing, the first realistic type, or a
        // newly created one, is copied under that name.
        RebarBendingDetailType? bare = types.FirstOrDefault(t => t.Name == "Beam Bending Detail(รายละเอียดตัดเหล็กคาน)");
        bare ??= (RebarBendingDetailType)(types.FirstOrDefault(t => t.DisplayMode == BendingDetailDisplayMode.Realistic)
                  ?? RebarBendingDetailType.CreateRealistic(_document))
            .Duplicate("Beam Bending Detail(รายละเอียดตัดเหล็กคาน)");

        // Clears the tag type, under either of two parameter names, so the bending details carry
        // no tag.
        foreach (Parameter param in bare.Parameters)
        {
            if (!param.IsReadOnly && param.StorageType == StorageType.ElementId
                && param.Definition.Name is "Tag Type" or "ประเภทป้าย"
                && param.AsElementId() != ElementId.InvalidElementId)
                param.Set(ElementId.InvalidElementId);
        }
        return bare;
    }

    /// <summary>The rebar tag type for tie-zone segments, when the rebar tag
    /// family is loaded.</summary>
    ElementId? TieTagType()
        => RebarTagType() is null ? null
        : new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == RebarTagFamily
                && s.Name == "Quantity&Type Name&Spacing&Comment")?.Id;

    /// <summary>
    /// A bar counts as extra when its words contain the fixed marker, compared ordinally.
    /// </summary>
    static bool Extra(BarInfo b) => b.Words.Contains("เสริม", StringComparison.Ordinal);

    /// <summary>A tag on <paramref name="bar"/> when it has one to give,
    /// otherwise the same leader with its own words on a text note.</summary>
    void Label(View view, Rebar? bar, string words, XYZ end, XYZ elbow, XYZ head, ElementId? tagText)
    {
        // A real tag is tried only when a bar is given and a rebar tag type resolves. If it fails,
        // a note is recorded and the text note below is used instead.
        if (bar is not null && RebarTagType() is { } tagType)
        {
            try
            {
                IndependentTag tag = TagBar(tagType, view, bar, head);
                tag.LeaderEndCondition = LeaderEndCondition.Free;
                // The bar's reference is needed to place the free leader's end and elbow.
                Reference reference = tag.GetTaggedReferences().First();
                tag.SetLeaderEnd(reference, end);
                tag.SetLeaderElbow(reference, elbow);
                tag.TagHeadPosition = head;
                return;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                SheetNotes.Add($"tag {bar.Id.Value} in {view.Name}: {ex.Message} — text instead");
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                SheetNotes.Add($"tag {bar.Id.Value} in {view.Name}: {ex.Message} — text instead");
            }
        }

        // The fallback text sits at head, anchored at its bottom left, with an arc leader through
        // elbow to end.
        TextNote note = TextNote.Create(_document, view.Id, head, words,
            new TextNoteOptions(tagText)
            {
                HorizontalAlignment = HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Bottom
            });
        Leader leader = note.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R);
        leader.End = end;
        leader.Elbow = elbow;
    }

    /// <summary>Sizes, aligns and styles the rebar schedule's known columns to
    /// fit the given width.</summary>
    void BeamSchedule(ViewSchedule list, double maxWidthMm)
    {
        ScheduleDefinition definition = list.Definition;

        // Column widths in sheet millimetres, scaled down together to fit.
        Dictionary<string, double> widths = new()
        {
            ["Partition"] = 20,        ["Type"] = 24,
            ["Bending Detail"] = 319 * 0.1,
            ["Quantity"] = 17,                   ["Bar Length (m.)"] = 329 * 0.1,
            ["Total Length (m.)"] = 19,          ["Total Weight (kg.)"] = 19,
        };
        // The planned widths add up to 163.8 mm, and squeeze never widens them. A 120 mm limit
        // gives about 0.733, so Partition becomes about 14.7 mm.
        double squeeze = Math.Min(1, maxWidthMm / widths.Values.Sum());

        for (int i = 0; i < definition.GetFieldCount(); i++)
        {
            ScheduleField field = definition.GetField(i);

            // The element-type field is always hidden.
            if (field.ParameterId == new ElementId(BuiltInParameter.ELEM_TYPE_PARAM))
            {
                field.IsHidden = true;
                continue;
            }

            // Only fields whose headings match are resized; text columns are left-aligned and
            // numeric ones right-aligned.
            if (widths.TryGetValue(field.ColumnHeading, out double width))
            {
                field.IsHidden = false;
                field.GridColumnWidth = Units.ToFeet(width * squeeze);
                field.HorizontalAlignment = field.ColumnHeading is "Partition" or "Type" or "Bending Detail"
                    ? ScheduleHorizontalAlignment.Left : ScheduleHorizontalAlignment.Right;
            }
        }
        definition.ShowTitle = true;
        definition.ShowHeaders = true;
        definition.ShowGridLines = true;

        List<TextNoteType> types = new FilteredElementCollector(_document)
            .OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        // A text type is set only if one of the file's text types has the mark in its name;
        // otherwise the schedule keeps its current one.
        ElementId? text = TextByName("(Title)", ref types);
        if (text is not null)
        {
            list.TitleTextTypeId = text;
        }
        ElementId? fh = TextByName("(Header)", ref types);
        if (fh is not null)
        {
            list.HeaderTextTypeId = fh;
        }
        ElementId? fb = TextByName("(Body)", ref types);
        if (fb is not null)
        {
            list.BodyTextTypeId = fb;
        }
    }

    /// <summary>The text type whose name carries the given mark, such as "(Title)"; null when the
    /// file has none.</summary>
    static ElementId? TextByName(string mark, ref List<TextNoteType> types) =>
        types.FirstOrDefault(t => t.Name.Contains(mark, StringComparison.Ordinal))?.Id;

    /// <summary>
    /// Looks for a title block whose "Family : Type" equals key. Failing that, it uses the paper
    /// whose family equals key or starts it. If neither exists, it records a note and returns null.
    /// </summary>
    ElementId? TitleBlockOf(string key)
    {
        FamilySymbol? symbol = new FilteredElementCollector(_document)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList()
            .FirstOrDefault(s => s.FamilyName + " : " + s.Name == key);
        if (symbol is not null)
        {
            return symbol.Id;
        }

        // Not in the file: fall back to the matching paper's own title block.
        FrPaper? paper = FrSheet.Papers.FirstOrDefault(
            p => p.Family == key || key.StartsWith(p.Family + " : ", StringComparison.Ordinal));
        if (paper is not null)
        {
            return PaperOf(paper);
        }

        SheetNotes.Add("title block " + key + " not in the file");
        return null;
    }

    /// <summary>Sets the placed schedule's header row count and height.</summary>
    static void ScheduleRows(ScheduleSheetInstance onSheet)
    {
        // A parameter that is missing is skipped; the header height of 7.5 mm is converted to
        // feet.
        onSheet.get_Parameter(BuiltInParameter.SCHEDULE_HEADER_COUNT)?.Set(1);
        onSheet.get_Parameter(BuiltInParameter.SCHEDULE_HEADER_HEIGHT)?.Set(Units.ToFeet(7.5));
    }

    /// <summary>A section facing the way asked — by checking, not by trusting.
    /// When it comes out the other way, the view is deleted and remade with
    /// the opposite direction.</summary>
    ViewSection Facing(Func<XYZ, ViewSection> make, XYZ right)
    {
        ViewSection view = make(right);
        // A dot product of zero or more, meaning within 90°, counts as facing the right way.
        if (view.RightDirection.DotProduct(right) >= 0)
        {
            return view;
        }

        _document.Delete(view.Id);
        // The remade view is returned without a second check.
        return make(-right);
    }

    /// <summary>
    /// Builds a box centred on origin in the section frame: halfW across, halfH up, back behind and
    /// front ahead along the view depth, each converted from millimetres to feet.
    /// </summary>
    static BoundingBoxXYZ Box(XYZ origin, XYZ across, XYZ up,
        double halfW, double halfH, double back, double front)
    {
        return new BoundingBoxXYZ
        {
            Transform = SectionTransform(origin, across, up),
            Min = new XYZ(-Units.ToFeet(halfW), -Units.ToFeet(halfH), -Units.ToFeet(back)),
            Max = new XYZ(Units.ToFeet(halfW), Units.ToFeet(halfH), Units.ToFeet(front)),
        };
    }
}
