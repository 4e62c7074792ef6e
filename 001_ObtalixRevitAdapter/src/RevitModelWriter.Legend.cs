/*
 * Writes door and window legend pages into the open Revit document, and loads and stamps the
 * add-in families, line patterns and shared parameters those legends rely on. PrepareLegendPage or
 * UseOpenLegend must run first: each registers a view in _legendPages with its scale and a page
 * origin. Every later drawing call looks that page up through Page, adds the origin to its page
 * coordinates and converts them with OnPage at the page scale. A key that was never prepared makes
 * Page throw. Legend pages are tagged through ManagedElementStorage so a later run can find and
 * reuse them.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Drafting;
using Obtalix.Core.Families;
using Obtalix.Core.Legends;
using Obtalix.Core.Naming;
using Obtalix.Core.Setup;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    // One pattern per measured layer; unmeasured ones share LORRIVAN_Dash / LORRIVAN_DashDot.
    // Measured ones get a name that encodes the measurement so later passes find
    // what they made.
    private ElementId LayerPattern(LayerLineStyle spec)
    {
        // A layer counts as measured only when it is dashed and both lengths are positive; a zero
        // or negative dash or gap falls back to the shared LORRIVAN_Dash pattern.
        bool measured = spec.Dash == LayerDash.Dashed && spec.DashMm > 0d && spec.GapMm > 0d;
        // Invariant culture keeps the decimal point fixed, so 2.5 mm dash and 1.25 mm gap always
        // give "LORRIVAN_Dash 2.5/1.25" whatever the user's locale; the format rounds to two decimals,
        // so values that differ only beyond that share one pattern.
        string name = measured
            ? string.Create(CultureInfo.InvariantCulture, $"LORRIVAN_Dash {spec.DashMm:0.##}/{spec.GapMm:0.##}")
            : spec.Dash == LayerDash.Dashed ? "LORRIVAN_Dash" : "LORRIVAN_DashDot";

        // The name encodes dash and gap, so a second layer with the same measurement reuses the
        // pattern made by the first instead of adding a duplicate.
        LinePatternElement? existing = LinePatternElement.GetLinePatternElementByName(_document, name);
        if (existing != null) return existing.Id;

        // Lengths are in feet through Units.ToFeet. The unmeasured branches use the writer's own
        // GapMm member, not spec.GapMm, for their spaces.
        var pattern = new LinePattern(name);
        pattern.SetSegments(measured
            ?
            [
                new LinePatternSegment(LinePatternSegmentType.Dash, Units.ToFeet(spec.DashMm)),
                new LinePatternSegment(LinePatternSegmentType.Space, Units.ToFeet(spec.GapMm)),
            ]
            : spec.Dash == LayerDash.Dashed
                ?
                [
                    new LinePatternSegment(LinePatternSegmentType.Dash, Units.ToFeet(3d)),
                    new LinePatternSegment(LinePatternSegmentType.Space, Units.ToFeet(GapMm)),
                ]
                :
                [
                    new LinePatternSegment(LinePatternSegmentType.Dash, Units.ToFeet(8d)),
                    new LinePatternSegment(LinePatternSegmentType.Space, Units.ToFeet(GapMm)),
                    new LinePatternSegment(LinePatternSegmentType.Dot, 0),
                    new LinePatternSegment(LinePatternSegmentType.Space, Units.ToFeet(GapMm)),
                ]);

        // Only reached when no pattern of that name exists, so each distinct name is created once
        // per document.
        return LinePatternElement.Create(_document, pattern).Id;
    }

    /// <summary>Optional lookup of a synced family file path; null falls back to the install folder.</summary>
    public static Func<string, string?>? SyncedAddinFamily { get; set; }

    /// <summary>
    /// Returns the family already in the model when it is found under its LorrivanNames.Old name,
    /// without loading anything. Otherwise loads the file, and the result can still be null if
    /// neither loading nor the name lookup finds the family.
    /// </summary>
    private Family? LoadAddinFamily(string familyName)
    {
        if (!LorrivanNames.IsOld(familyName))
        {
            Family? old = new FilteredElementCollector(_document).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => f.Name == LorrivanNames.Old(familyName));
            if (old != null) return old;
        }

        string folder = Path.GetDirectoryName(typeof(RevitModelWriter).Assembly.Location)!;
        // A SyncedAddinFamily delegate that returns null, or no delegate at all, falls back to
        // Families/<name>.rfa beside this assembly.
        string path = SyncedAddinFamily?.Invoke(familyName) ?? Path.Combine(folder, "Families", familyName + ".rfa");
        // A missing file throws before anything is loaded, so no stamping runs.
        if (!File.Exists(path))
            throw new InvalidOperationException("ไม่พบไฟล์สัญลักษณ์ " + familyName + ".rfa ในโฟลเดอร์ติดตั้ง");

        // Loading restamps assembly codes and descriptions afterwards, because a reload can bring
        // in types whose parameters still hold the file's values. A family already loaded and
        // unchanged loads nothing and gives no family, so it is then taken from the model by name.
        if (!_document.LoadFamily(path, new ReplaceAddinFamily(), out Family? family) || family == null)
            family = new FilteredElementCollector(_document).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => f.Name == familyName);
        // Runs even when the family came from the name lookup, so types brought in by an earlier
        // load are stamped too.
        StampLorrivanAssemblyCodes(familyName);
        DropOldDescriptions(familyName);
        return family;
    }

    private void DropOldDescriptions(string familyName)
    {
        // Old-named families keep their descriptions as they are.
        if (LorrivanNames.IsOld(familyName)) return;

        foreach (FamilySymbol symbol in new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol))
                     .Cast<FamilySymbol>().Where(s => s.FamilyName == familyName))
        {
            // Only a writable description marked old is rewritten, to its LorrivanNames.Bare form.
            // Other descriptions are left alone.
            Parameter? description = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
            if (description != null && !description.IsReadOnly && LorrivanNames.IsOld(description.AsString()))
                description.Set(LorrivanNames.Bare(description.AsString()));
        }
    }

    private void StampLorrivanAssemblyCodes(string familyName)
    {
        // Matches with LorrivanNames.Is rather than plain equality, so it may stamp types of more
        // than one family name. Each type is then stamped with its own family name.
        foreach (FamilySymbol symbol in new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol))
                     .Cast<FamilySymbol>().Where(s => LorrivanNames.Is(s.FamilyName, familyName)))
        {
            StampLorrivanAssemblyCode(symbol, symbol.FamilyName);
        }
    }

    /// <summary>
    /// Clears the Uniformat code first, so the blank-only rule in StampLorrivanAssemblyCode always
    /// applies to a freshly made type. If no code is defined for it, the type ends up with an empty
    /// code.
    /// </summary>
    internal static void StampMadeType(ElementType type, string family)
    {
        Parameter? code = type.get_Parameter(BuiltInParameter.UNIFORMAT_CODE);
        if (code != null && !code.IsReadOnly)
            code.Set(string.Empty);
        StampLorrivanAssemblyCode(type, family);
    }

    internal static void StampLorrivanAssemblyCode(ElementType type, string family)
    {
        // A null result means no code is defined for this family and type pair, and nothing is
        // written.
        string? assemblyCode = LorrivanAssemblyCodes.For(family, type.Name);
        if (assemblyCode == null) return;

        Parameter? code = type.get_Parameter(BuiltInParameter.UNIFORMAT_CODE);
        // Only a blank code is filled, so a code a user already typed is never overwritten.
        if (code != null && !code.IsReadOnly && string.IsNullOrWhiteSpace(code.AsString()))
            code.Set(assemblyCode);
    }

    public void PrepareLegendPage(string key, string name, int scale)
    {
        // Looks for a legend already tagged with this key, so running again refills the same view
        // instead of adding another.
        View? page = LegendViews().FirstOrDefault(view => IsOurPage(view, key));
        if (page == null)
        {
            // The source prefers a legend that is not one of ours. It falls back to any legend,
            // including ours, and throws when the file has no legend at all, because the new page
            // is made by duplicating an existing one.
            View source = LegendViews().FirstOrDefault(candidate => !IsOurPage(candidate, null))
                ?? LegendViews().FirstOrDefault()
                ?? throw new InvalidOperationException("ไฟล์นี้ไม่มี Legend ให้ทำสำเนา — สร้าง Legend 1 หน้าก่อน");
            page = _document.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as View
                ?? throw new InvalidOperationException("Revit ไม่ยอมทำสำเนา Legend");
            // Tags the copy with purpose "door-window-legend" and the key, which is exactly what
            // IsOurPage checks on the next run.
            ManagedElementStorage.Write(page,
                new ManagedElementRecord(KhElementIds.New(), page.UniqueId, "door-window-legend", null, key, null));
        }

        // Old content is removed before the scale changes, so nothing from the last run is left at
        // a different scale.
        ClearView(page);
        page.Scale = scale;
        Rename(page, name);
        // A prepared page starts at origin (0, 0); page coordinates map straight onto the view.
        _legendPages[key] = (page, scale, 0d, 0d);
    }

    public void UseOpenLegend(string viewGlobalId, double originX, double originY)
    {
        if (Resolve(viewGlobalId) is not View view || view.ViewType != ViewType.Legend)
            throw new InvalidOperationException("ไม่พบ Legend ที่เปิดอยู่ — อาจถูกปิดหรือลบไประหว่างนี้");
        // Always stored under the key "open", replacing any earlier open legend. The view keeps
        // its own scale, and the caller's origin shifts every later drawing.
        _legendPages["open"] = (view, view.Scale, originX, originY);
    }

    public void EnsureLegendParameters(IReadOnlyList<SharedParameterSpec> parameters)
    {
        // Only specs whose GUID is not yet in the document are handled. With none missing, the
        // user's shared parameter file setting is never touched.
        List<SharedParameterSpec> missing = parameters
            .Where(spec => SharedParameterElement.Lookup(_document, spec.Guid) == null)
            .ToList();
        if (missing.Count == 0) return;

        Autodesk.Revit.ApplicationServices.Application app = _document.Application;
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "OBTALIX-SharedParameters.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The OBTALIX file is emptied every time, so definitions are always recreated from the
        // specs with their fixed GUIDs.
        File.WriteAllText(file, string.Empty);

        // The application's shared parameter file is swapped for the duration, and the finally
        // block puts the user's file back even when a binding throws.
        string previous = app.SharedParametersFilename;
        try
        {
            app.SharedParametersFilename = file;
            DefinitionFile definitions = app.OpenSharedParameterFile()
                ?? throw new InvalidOperationException("เปิดไฟล์ Shared Parameter ของ OBTALIX ไม่ได้");
            DefinitionGroup group = definitions.Groups["OBTALIX Doors&Windows"]
                ?? definitions.Groups.Create("OBTALIX Doors&Windows");

            CategorySet categories = app.Create.NewCategorySet();
            // Every parameter is bound as a type parameter to both Doors and Windows, in the Data
            // group.
            categories.Insert(Category.GetCategory(_document, BuiltInCategory.OST_Doors));
            categories.Insert(Category.GetCategory(_document, BuiltInCategory.OST_Windows));

            foreach (SharedParameterSpec spec in missing)
            {
                ExternalDefinition definition = group.Definitions.OfType<ExternalDefinition>()
                        .FirstOrDefault(d => d.GUID == spec.Guid)
                    ?? (ExternalDefinition)group.Definitions.Create(
                        new ExternalDefinitionCreationOptions(spec.Name, SpecTypeId.String.Text) { GUID = spec.Guid });
                // Insert returns false when Revit refuses the binding. That stops the loop, and
                // parameters later in the list are left unbound.
                if (!_document.ParameterBindings.Insert(definition, app.Create.NewTypeBinding(categories), GroupTypeId.Data))
                    throw new InvalidOperationException("เพิ่ม Shared Parameter " + spec.Name + " ไม่ได้");
            }
        }
        finally
        {
            try
            {
                // A null previous name is restored as an empty string.
                app.SharedParametersFilename = previous ?? string.Empty;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Restoring the user's own file is best effort.
            }
        }
    }

    public void ClearLegendPage(string viewGlobalId)
    {
        if (Resolve(viewGlobalId) is not View view)
            throw new InvalidOperationException("ไม่พบหน้า Legend เดิม — อาจถูกลบไปแล้ว");
        // Works on any view the id resolves to; it is not checked to be a legend.
        ClearView(view);
    }

    public void DrawLegendSheets(string pageKey, IReadOnlyList<Rect> frames)
    {
        (View view, int scale, double ox, double oy) = Page(pageKey);
        Category lines = _document.Settings.Categories[BuiltInCategory.OST_Lines];
        // The grey frame line style is created once per document and reused by name after that.
        Category? frameStyle = lines.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == SheetLineStyle);
        if (frameStyle == null)
        {
            frameStyle = _document.Settings.Categories.NewSubcategory(lines, SheetLineStyle);
            frameStyle.LineColor = new Color(150, 150, 150);
            frameStyle.SetLineWeight(1, GraphicsStyleType.Projection);
        }

        GraphicsStyle style = frameStyle.GetGraphicsStyle(GraphicsStyleType.Projection);
        foreach (Rect frame in frames)
        {
            XYZ[] corners = [At(frame.X, frame.Y), At(frame.Right, frame.Y), At(frame.Right, frame.Bottom), At(frame.X, frame.Bottom)];
            // Four sides per frame. The index (k + 1) % 4 takes the last corner back to the first,
            // so the rectangle closes: for k = 3 the side runs from corners[3] to corners[0].
            for (int k = 0; k < 4; k++)
                _document.Create.NewDetailCurve(view, Line.CreateBound(corners[k], corners[(k + 1) % 4])).LineStyle = style;
        }

        // Adds the page origin before converting, the same way as every other drawing call.
        XYZ At(double x, double y) => OnPage(x + ox, y + oy, scale);
    }

    public void DrawLegendLines(string pageKey, IReadOnlyList<Segment> lines)
    {
        (View view, int scale, double ox, double oy) = Page(pageKey);
        foreach (Segment line in lines)
        {
            XYZ start = OnPage(line.X1 + ox, line.Y1 + oy, scale);
            XYZ end = OnPage(line.X2 + ox, line.Y2 + oy, scale);
            // Revit throws when asked for a line shorter than its short curve tolerance, so
            // degenerate segments are skipped rather than aborting the page.
            if (start.DistanceTo(end) > _document.Application.ShortCurveTolerance)
                _document.Create.NewDetailCurve(view, Line.CreateBound(start, end));
        }
    }

    public void PlaceLegendDrawings(string pageKey, string typeGlobalId, PagePoint elevationBase, PagePoint planCentre,
        int widthMm, int heightMm, OpeningKind kind, int sillMm)
    {
        (View view, int scale, double ox, double oy) = Page(pageKey);
        if (Resolve(typeGlobalId) is not FamilySymbol type)
            throw new InvalidOperationException("ไม่พบ type ประตู/หน้าต่างในไฟล์นี้ — อาจถูกลบไประหว่างนี้");

        // Both components come from the same type, one seen from the front and one in plan.
        Element elevation = CopyLegendComponent(view, type, FrontElevation);
        Element plan = CopyLegendComponent(view, type, FloorPlan);
        // The width is applied only when positive. Otherwise each component keeps the host length
        // Revit gave it.
        if (widthMm > 0)
        {
            foreach (Element component in new[] { elevation, plan })
            {
                Parameter? hostLength = component.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_LENGTH);
                if (hostLength != null && !hostLength.IsReadOnly)
                    hostLength.Set(Feet(widthMm));
            }
        }
        // Regenerates before measuring, so the bounding boxes reflect the new host length.
        _document.Regenerate();

        BoundingBoxXYZ box = Box(elevation, view);
        // Doors and types with no height sit on the box bottom. A window is treated as centred in
        // its box: a box from 0 to 10 ft with a 4 ft height gives a bottom of (0 + 10 − 4) / 2 = 3
        // ft.
        double bottom = kind == OpeningKind.Door || heightMm <= 0
            ? box.Min.Y
            : (box.Min.Y + box.Max.Y - Feet(heightMm)) / 2d;
        XYZ elevationAt = OnPage(elevationBase.X + ox, elevationBase.Y + oy, scale);
        // Moves the elevation so its horizontal centre lands on the base point and its computed
        // bottom sits on the base line.
        ElementTransformUtils.MoveElement(_document, elevation.Id,
            new XYZ(elevationAt.X - (box.Min.X + box.Max.X) / 2d, elevationAt.Y - bottom, 0d));

        BoundingBoxXYZ planBox = Box(plan, view);
        XYZ planAt = OnPage(planCentre.X + ox, planCentre.Y + oy, scale);
        // The plan is centred on planCentre in both directions.
        ElementTransformUtils.MoveElement(_document, plan.Id,
            new XYZ(planAt.X - (planBox.Min.X + planBox.Max.X) / 2d, planAt.Y - (planBox.Min.Y + planBox.Max.Y) / 2d, 0d));
        _document.Regenerate();

        // Throws only after both drawings are placed, so they stay on the page and the user adds
        // the dimensions by hand.
        if (widthMm <= 0 || heightMm <= 0)
            throw new InvalidOperationException("วางรูปด้านและแปลนของ " + type.Name + " แล้ว แต่ type ไม่มีค่ากว้าง/สูง — ใส่มิติเอง");

        // Offset and tick are paper millimetres times the scale. At 1:50 the offset is 350 mm and
        // the tick 100 mm, in model feet.
        double offset = Feet(7d * scale);
        double width = Feet(widthMm);
        double height = Feet(heightMm);
        double tick = Feet(2 * scale);
        // The box is measured again because the elevation has been moved.
        box = Box(elevation, view);
        double centreX = (box.Min.X + box.Max.X) / 2d;
        double baseY = elevationAt.Y;

        // Height on the left, sill below it, width above the elevation.
        double leftX = Math.Min(centreX - width / 2d, box.Min.X) - offset;
        DetailCurve baseLine = Invisible(view, new XYZ(leftX, baseY, 0d), new XYZ(leftX + tick, baseY, 0d));
        DetailCurve headLine = Invisible(view, new XYZ(leftX, baseY + height, 0d), new XYZ(leftX + tick, baseY + height, 0d));
        Measure(view, baseLine, headLine, Line.CreateBound(new XYZ(leftX, baseY, 0d), new XYZ(leftX, baseY + height, 0d)));
        // The sill is dimensioned from a floor line drawn sillMm below the base, up to the base
        // line.
        if (sillMm > 0)
        {
            double floorY = baseY - Feet(sillMm);
            DetailCurve floorLine = Invisible(view, new XYZ(leftX, floorY, 0d), new XYZ(leftX + tick, floorY, 0d));
            Measure(view, floorLine, baseLine, Line.CreateBound(new XYZ(leftX, floorY, 0d), new XYZ(leftX, baseY, 0d)));
        }

        // The width dimension sits one offset above the top of the drawn box, and its witness
        // ticks hang down from it.
        double topY = box.Max.Y + offset;
        DetailCurve leftLine = Invisible(view, new XYZ(centreX - width / 2d, topY - tick, 0d), new XYZ(centreX - width / 2d, topY, 0d));
        DetailCurve rightLine = Invisible(view, new XYZ(centreX + width / 2d, topY - tick, 0d), new XYZ(centreX + width / 2d, topY, 0d));
        Measure(view, leftLine, rightLine, Line.CreateBound(new XYZ(centreX - width / 2d, topY, 0d), new XYZ(centreX + width / 2d, topY, 0d)));
    }

    /// <summary>
    /// Draws a short detail line that exists only as a dimension reference. If the invisible lines
    /// category is missing, the line keeps the default style and stays visible.
    /// </summary>
    private DetailCurve Invisible(View view, XYZ start, XYZ end)
    {
        DetailCurve curve = _document.Create.NewDetailCurve(view, Line.CreateBound(start, end));
        GraphicsStyle? style = InvisibleLineStyle();
        if (style != null)
            curve.LineStyle = style;
        return curve;
    }

    private GraphicsStyle? InvisibleLineStyle() =>
        Category.GetCategory(_document, BuiltInCategory.OST_InvisibleLines)?.GetGraphicsStyle(GraphicsStyleType.Projection);

    /// <summary>
    /// Dimensions the distance between the two curves' references along the given line, using the
    /// general dimension type.
    /// </summary>
    private void Measure(View view, DetailCurve from, DetailCurve to, Line along)
    {
        var references = new ReferenceArray();
        references.Append(from.GeometryCurve.Reference);
        references.Append(to.GeometryCurve.Reference);
        _document.Create.NewDimension(view, along, references, RevitStandards.DimensionType(_document, DimensionRole.General));
    }

    public void PlaceLegendTexts(string pageKey, IReadOnlyList<LegendText> texts)
    {
        (View view, int scale, double ox, double oy) = Page(pageKey);
        foreach (LegendText text in texts)
        {
            // Blank text is skipped, because Revit does not accept an empty text note.
            if (string.IsNullOrWhiteSpace(text.Text)) continue;
            var options = new TextNoteOptions(RevitStandards.TextType(_document, text.Role, text.Bold))
            {
                HorizontalAlignment = text.Align == TextAlign.Right ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Top,
            };
            TextNote.Create(_document, view.Id, OnPage(text.X + ox, text.Y + oy, scale), text.Text, options);
        }
    }

    public void PlaceLegendPicture(string pageKey, string imagePath, Rect area)
    {
        (View view, int scale, double ox, double oy) = Page(pageKey);
        // Each call imports the image as a new image type and tags it as "legend-picture".
        ImageType imageType = ImageType.Create(_document, new ImageTypeOptions(imagePath, false, ImageTypeSource.Import));
        ManagedElementStorage.Write(imageType,
            new ManagedElementRecord(KhElementIds.New(), imageType.UniqueId, "legend-picture", null, null, null));

        XYZ centre = OnPage(area.X + area.Width / 2d + ox, area.Y + area.Height / 2d + oy, scale);
        ImageInstance image = ImageInstance.Create(_document, view, imageType.Id, new ImagePlacementOptions(centre, BoxPlacement.Center));
        // With proportions locked, setting the width also sets the height. If that height exceeds
        // the area, the height is shrunk and the width follows, so the picture fits inside the
        // area.
        image.LockProportions = true;
        image.Width = Feet(area.Width * scale);
        if (image.Height > Feet(area.Height * scale))
            image.Height = Feet(area.Height * scale);
        // Re-centred after resizing, so the final size sits on the area's centre.
        image.SetLocation(centre, BoxPlacement.Center);
    }

    private (View, int, double, double) Page(string key)
    {
        // Throws for a key that PrepareLegendPage or UseOpenLegend has not registered.
        if (!_legendPages.TryGetValue(key, out var page))
            throw new InvalidOperationException("ยังไม่ได้เตรียมหน้า " + key);
        return page;
    }

    private IEnumerable<View> LegendViews() =>
        new FilteredElementCollector(_document).OfClass(typeof(View)).Cast<View>()
            .Where(view => view.ViewType == ViewType.Legend && !view.IsTemplate);

    private static bool IsOurPage(View view, string? key)
    {
        // A null key accepts any of our legend pages. A given key must also match the record's
        // Source. The record is checked against the view's UniqueId that was stored when the
        // record was written.
        ManagedElementRecord? record = ManagedElementStorage.Read(view);
        return record != null
            && record.Purpose == "door-window-legend"
            && record.IsOnItsOwnElement(view.UniqueId)
            && (key == null || record.Source == key);
    }
}
