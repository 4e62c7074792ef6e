using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Naming;
using Obtalix.Core.WallTies;
using Obtalix.Core.Wiring;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// The Revit side of creating — placing the needles, recording them, wearing the work. Every
/// decision it makes is taken by the engine: WHERE, WHAT, HOW MUCH. This writes them down. It
/// knows the creating API, so the host project and the engine beside it do not.
/// </summary>
public sealed partial class RevitModelWriter : IModelWriter
{
    public void CreateMapView(string name, int scale)
    {
        // The view we lay the distance map on is a drafting view.
        var drafting = new FilteredElementCollector(_document).OfClass(typeof(ViewFamilyType))
                           .Cast<ViewFamilyType>()
                           .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
                       ?? throw new InvalidOperationException("ไฟล์นี้ไม่มีชนิดวิว Drafting");
        var view = ViewDrafting.Create(_document, drafting.Id);
        // SAME MAP, ANOTHER SCALE — the name carries no number while there is only one. View names
        // are unique across the file, so the second map is (2), then (3)… and the scale comes from
        // the scale chosen at the door, not from the number in the name.
        var taken = new FilteredElementCollector(_document).OfClass(typeof(View))
            .Select(v => v.Name).ToHashSet();
        var viewName = name;
        var n = 2;
        // The counter starts at 2, so the names run name, name (2), name (3)… and the loop ends at
        // the first free name.
        while (taken.Contains(viewName))
        {
            viewName = $"{name} ({n})";
            n++;
        }
        view.Name = viewName;
        view.Scale = scale;
        // Recorded like every other element this writer makes.
        ManagedElementStorage.Write(view, new ManagedElementRecord(
            KhElementIds.New(), view.UniqueId, "vicinity-map-view"));
    }

    public void PlaceWallTies(IReadOnlyList<TiePlacement> ties)
    {
        var beam = TieFamily("TieBeam(คานเอ็น)");
        var column = TieFamily("TieColumn(เสาเอ็น)");
        var symbols = new Dictionary<string, FamilySymbol>();
        // ONE material for every needle — made once, before the first one needs it.
        var material = TieMaterial();
        // Revit only gives a wall its CUT over newly placed structural framing after a REGENERATE
        // — right after placing, the wall keeps its full height through the needle even with the
        // proximity join condition on (so it prints *inside* it). One regenerate at the end of the
        // batch, then join + switch order, which need the cut already made.
        var joins = new List<(FamilyInstance Tie, TiePlacement Placement, Wall Wall, double Turn)>();
        foreach (var tie in ties)
        {
            var isColumn = tie.Member.Kind == Core.WallTies.TieKind.Column;
            var symbol = TieSymbol(isColumn ? column : beam, tie.WidthMm, tie.DepthMm, symbols);
            var wall = Resolve(tie.WallId) as Wall
                       ?? throw new InvalidOperationException("ไม่พบผนังหรือระดับของผนัง");
            if (_document.GetElement(wall.LevelId) is not Level level)
                throw new InvalidOperationException("ไม่พบผนังหรือระดับของผนัง");

            FamilyInstance tieInstance;
            if (isColumn)
            {
                // A column is placed at the wall level's elevation; its real base and top heights
                // come from the offsets set below.
                var point = new XYZ(Units.ToFeet(tie.StartX), Units.ToFeet(tie.StartY), level.Elevation);
                tieInstance = _document.Create.NewFamilyInstance(
                    point, symbol, level, StructuralType.Column);
                // Base and top both on the wall's level; the heights are carried by the offsets.
                tieInstance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(level.Id);
                tieInstance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(level.Id);
                // Offsets are measured from the level, so the absolute Z in feet has the level
                // elevation taken off. For example, EndZ at 3.0 m on a level at 1.0 m gives an
                // offset of about 6.56 ft.
                tieInstance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
                    ?.Set(Units.ToFeet(tie.EndZ) - level.Elevation);
                tieInstance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)
                    ?.Set(Units.ToFeet(tie.StartZ) - level.Elevation);
            }
            else
            {
                var line = Line.CreateBound(
                    new XYZ(Units.ToFeet(tie.StartX), Units.ToFeet(tie.StartY), Units.ToFeet(tie.StartZ)),
                    new XYZ(Units.ToFeet(tie.EndX), Units.ToFeet(tie.EndY), Units.ToFeet(tie.EndZ)));
                tieInstance = _document.Create.NewFamilyInstance(
                    line, symbol, level, StructuralType.Beam);
                // No joins at either end; the line is the tie's top, centred across its width,
                // with no offsets.
                StructuralFramingUtils.DisallowJoinAtEnd(tieInstance, 0);
                StructuralFramingUtils.DisallowJoinAtEnd(tieInstance, 1);
                // Z_JUSTIFICATION 0 puts the line at the top and Y_JUSTIFICATION 1 centres it,
                // matching the comment above; changing these values moves the tie off the computed
                // line.
                tieInstance.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(0);
                tieInstance.get_Parameter(BuiltInParameter.Z_OFFSET_VALUE)?.Set(0.0);
                tieInstance.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);
                tieInstance.get_Parameter(BuiltInParameter.Y_OFFSET_VALUE)?.Set(0.0);
            }

            // MATERIAL — write the parameter, fall back to the type's own parameter.
            var materialParameter = tieInstance.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            // Some families expose the material only on the type. Writing the type changes every
            // instance of that size, not just this one.
            if (materialParameter is not null && !materialParameter.IsReadOnly)
                materialParameter.Set(material);
            else
                symbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.Set(material);

            // The turn is recorded now but applied only after the regenerate, together with the
            // join.
            joins.Add((tieInstance, tie, wall, isColumn ? tie.AngleRad + Math.PI / 2 : 0));
        }

        // This single regenerate must sit between placing and joining: without it the walls have
        // no cut yet and the join or switch below works on uncut geometry.
        _document.Regenerate();
        foreach (var (tieInstance, tie, wall, turn) in joins)
        {
            // Columns turn by the placement angle plus a quarter turn; beams carry 0, so only
            // columns rotate. The rotation waits until after the regenerate, about the vertical
            // axis through the insertion point.
            if (Math.Abs(turn) > 1e-9
                && tieInstance.Location is LocationPoint point)
                point.Rotate(Line.CreateBound(point.Point, point.Point + XYZ.BasisZ), turn);
            try
            {
                if (!JoinGeometryUtils.AreElementsJoined(_document, wall, tieInstance))
                    JoinGeometryUtils.JoinGeometry(_document, wall, tieInstance);
                // After the join the wall may be the cutting element; switching makes the tie cut
                // the wall, so the concrete shows through instead of being buried in the wall.
                if (JoinGeometryUtils.IsCuttingElementInJoin(_document, wall, tieInstance))
                    JoinGeometryUtils.SwitchJoinOrder(_document, wall, tieInstance);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Revit refuses the join: the tie stays placed and is still recorded.
            }
            ManagedElementStorage.Write(tieInstance, new ManagedElementRecord(
                KhElementIds.New(),
                tieInstance.UniqueId,
                "wall-tie",
                null,
                TieRecord.Of(tie).ToJson()));
        }
    }

    public void RemoveWallTies(IReadOnlyList<string> elementGlobalIds)
    {
        // Resolve is applied to each id; no empty list is passed to Delete.
        var ids = elementGlobalIds.Select(Resolve).Select(e => e.Id).ToList();
        if (ids.Count > 0) _document.Delete(ids);
    }

    /// <summary>
    /// How the tie's material got its look, so the trail can say it. <c>null</c> when the material
    /// already existed — the preferred case.
    /// </summary>
    public static string? MaterialLookNote { get; private set; }

    /// <summary>The material the needles print as — concrete.</summary>
    // A family's representation in a view resolves the appearance of its own materials, so a
    // needle left without one prints unshaded.
    private ElementId TieMaterial()
    {
        // THE SAME MATERIAL THE FILE ALREADY HAS — found by NAME.
        var file = new FilteredElementCollector(_document).OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(m => ((Element)m).Name == TieNames.Material);
        // When the material already exists it is returned untouched: its appearance and cut
        // pattern are kept as they are in the file.
        if (file is not null)
        {
            MaterialLookNote = null;
            return file.Id;
        }
        var material = (Material)_document.GetElement(
            Material.Create(_document, TieNames.Material));
        material.MaterialCategory = "Concrete";
        material.MaterialClass = "Concrete";
        material.Color = new Color(192, 192, 192);
        // Look for the appearance before making one: a later run finds the one an earlier run made.
        var existing = new FilteredElementCollector(_document).OfClass(typeof(AppearanceAssetElement))
            .Cast<AppearanceAssetElement>()
            .FirstOrDefault(a => ((Element)a).Name == TieNames.Material);
        if (existing is null)
        {
            // PICK and NARRATE. A FULL enumeration: the first library asset that carries a concrete
            // texture anywhere in its definition.
            var library = _document.Application.GetAssets(AssetType.Appearance);
            // Depth starts at 0; HasTexture stops below depth 3, so only four levels are searched.
            var picked = library.FirstOrDefault(a => HasTexture(a, 0));
            var title = picked is null ? null : picked.Name + " (texture Concrete.Cast-In-Place.Flat.Broom.Grey)";
            // …and the name test when no texture matched.
            if (picked is null)
            {
                // Titles are offered before names, so a title match can win over a name match.
                title = TieNames.MaterialLook(library.Select(a => a.Title)
                    .Concat(library.Select(a => a.Name)));
                // A null result from the name test leaves picked null, which sends the code on to
                // the file-material fallback.
                picked = title is null ? null : library.FirstOrDefault(a => a.Title == title || a.Name == title);
            }
            // THE TRAIL NARRATES THE CHOICE — on every run, whichever path it ended up taking.
            MaterialLookNote = $"library {library.Count} asset(s), picked {title ?? "none"}";
            if (picked is not null)
            {
                existing = AppearanceAssetElement.Create(
                    _document, TieNames.Material, picked);
            }
            else
            {
                // IF THE LIBRARY IS OUT OF REACH, take the look from a material the file already
                // has — but ONLY one that HAS an appearance asset — and say what it was taken from.
                var source = new FilteredElementCollector(_document).OfClass(typeof(Material))
                    .Cast<Material>()
                    .Where(m => m.AppearanceAssetId != ElementId.InvalidElementId
                                && ((Element)m).Name != TieNames.Material).ToList();
                // The new material's own name is excluded, so it can never copy its own
                // appearance.
                var name = TieNames.MaterialLook(source.Select(m => ((Element)m).Name));
                if (name is not null)
                {
                    // First cannot fail here, because name was chosen from this same source list.
                    if (_document.GetElement(source.First(m => ((Element)m).Name == name).AppearanceAssetId)
                        is AppearanceAssetElement from)
                    {
                        existing = from.Duplicate(TieNames.Material);
                        // The note is only extended when a duplicate was actually made; otherwise
                        // it still reads "picked none".
                        MaterialLookNote = MaterialLookNote + " · from the file's material " + name;
                    }
                }
            }
        }
        else
        {
            MaterialLookNote = $"kept the file's appearance {TieNames.Material}";
        }
        // The appearance decides SHADING; the foreground pattern is only the CUT.
        if (existing is not null)
            material.AppearanceAssetId = existing.Id;
        // Only drafting patterns are eligible, since a cut pattern needs one. An exact "Concrete"
        // sorts ahead of names that only contain it, and FirstOrDefault keeps that order.
        var fillPattern = new FilteredElementCollector(_document).OfClass(typeof(FillPatternElement))
                              .Cast<FillPatternElement>()
                              .Where(f => f.GetFillPattern().Target == FillPatternTarget.Drafting)
                              .OrderBy(f => f.Name == "Concrete" ? 0 : 1)
                              .FirstOrDefault(f => f.Name.Contains("Concrete", StringComparison.OrdinalIgnoreCase));
        if (fillPattern is not null)
        {
            material.CutForegroundPatternId = fillPattern.Id;
            material.CutForegroundPatternColor = new Color(0, 0, 0);
        }
        return material.Id;
    }

    /// <summary>
    /// <paramref name="asset"/> carries a CONCRETE texture anywhere in its definition — on the
    /// asset itself or on any connected sub-asset, up to a few levels deep.
    /// </summary>
    private static bool HasTexture(AssetProperties asset, int depth)
    {
        // "A few levels deep" — and BOUNDED: a connected property may point back up the chain, and
        // an unbounded descent is a hang waiting for the right (or wrong) library file.
        if (depth > 3) return false;
        for (var i = 0; i < asset.Size; i++)
        {
            var property = asset[i];
            // String properties carry the texture's name or path.
            if (property is AssetPropertyString text)
            {
                // A null string value is tested as empty rather than skipped.
                if (TieNames.IsMaterialTexture(text.Value ?? string.Empty)) return true;
            }
            for (var c = 0; c < property.NumberOfConnectedProperties; c++)
            {
                // Each connected asset goes down one level, so cycles end at the depth bound.
                if (property.GetConnectedProperty(c) is Asset connected && HasTexture(connected, depth + 1))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The needle's family — loaded from the add-in on first use, otherwise found BY NAME in the
    /// file, so "TieBeam(คานเอ็น)" and "TieColumn(เสาเอ็น)" stay apart. Throws when neither has it.
    /// </summary>
    private Family TieFamily(string name)
    {
        // THE ADD-IN'S OWN FAMILY FIRST — the file's own family of that name is the fallback.
        return LoadAddinFamily(name)
               ?? new FilteredElementCollector(_document).OfClass(typeof(Family)).Cast<Family>()
                   .FirstOrDefault(f => LorrivanNames.Is(f.Name, name))
               ?? throw new InvalidOperationException("โหลดแฟมิลี่ " + name + " ไม่ได้");
    }

    /// <summary>
    /// THE NEEDLE'S SYMBOL for a given size — found by its type name (or the older type name,
    /// renamed on the way), otherwise duplicated, then described, sized and activated.
    /// </summary>
    private FamilySymbol TieSymbol(
        Family family, double widthMm, double depthMm, Dictionary<string, FamilySymbol> made)
    {
        var name = TieNames.Type(widthMm, depthMm);
        // The cache key pairs family and type name, so a beam and a column of the same size stay
        // two separate types within one batch.
        if (made.TryGetValue($"{family.Name}|{name}", out var done)) return done;
        var symbols = family.GetFamilySymbolIds().Select(_document.GetElement)
            .OfType<FamilySymbol>().ToList();
        var symbol = symbols.FirstOrDefault(t => t.Name == name)
                     ?? symbols.FirstOrDefault(t => t.Name == TieNames.OldType(widthMm, depthMm));
        // A type found under the older name is renamed in place, so later runs find it under the
        // current name and no duplicate is made.
        if (symbol is not null) symbol.Name = name;
        // DUPLICATE ONLY when no type of this size exists yet.
        symbol ??= (FamilySymbol)symbols[0].Duplicate(name);
        // THE WHOLE needle's description, not just the size's.
        symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)?.Set(
            TieNames.Description(family.Name, widthMm, depthMm));
        StampLorrivanAssemblyCode(symbol, family.Name);
        // The needle's SIZE, written on the type that will print it.
        symbol.LookupParameter(TieSizes.Across(symbol))?.Set(Units.ToFeet(widthMm));
        symbol.LookupParameter(TieSizes.Other(symbol))?.Set(Units.ToFeet(depthMm));
        // An inactive symbol cannot be placed; activating it before NewFamilyInstance avoids that
        // failure.
        if (!symbol.IsActive) symbol.Activate();
        made[$"{family.Name}|{name}"] = symbol;
        return symbol;
    }

    public void DrawWiring(string viewGlobalId, IReadOnlyList<WiringPiece> pieces, string lineStyle)
    {
        if (Resolve(viewGlobalId) is not View view) throw new InvalidOperationException("ไม่พบวิวที่จะวางเส้น");
        var style = LineStyle(lineStyle);
        // On non-plan views, or plans without a level, curves lie at Z 0.
        var height = (view as ViewPlan)?.GenLevel?.Elevation ?? 0;   // floor shapes ride the floor's elevation
        foreach (var piece in pieces)
        {
            Curve curve = piece switch
            {
                WiringHop hop => Arc.Create(At(hop.Start, height), At(hop.End, height), At(hop.Mid, height)),
                WiringArc s => Arc.Create(At(s.Start, height), At(s.End, height), At(s.Mid, height)),
                _ => Line.CreateBound(At(piece.Start, height), At(piece.End, height)),
            };
            // Each detail curve belongs to the view, so it shows only there.
            _document.Create.NewDetailCurve(view, curve).LineStyle = style;
        }
        // Only view-specific detail lines are visible here (plan/section/elevation all are).
        // Model lines are view-range scoped and invisible in a section of the other span.
    }

    public void ClearWiringPreview(string viewGlobalId)
    {
        // Keyed on the STYLE NAME, not on its colour. An empty view id clears the whole file.
        var ids = (viewGlobalId.Length == 0
                      ? new FilteredElementCollector(_document)
                      : new FilteredElementCollector(_document, Resolve(viewGlobalId).Id))
                      .OfClass(typeof(CurveElement)).Cast<CurveElement>()
                      .Where(curve => curve.LineStyle?.Name == "KH_Wiring Preview")
                      .Select(curve => curve.Id).ToList();
        if (ids.Count > 0) _document.Delete(ids);
    }

    /// <summary>
    /// The line style the wiring is drawn with — a subcategory of Lines, made on first use: the
    /// preview in orange at weight 5, every other style in black with the wiring look.
    /// </summary>
    private GraphicsStyle LineStyle(string name)
    {
        var graphics = _document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        var style = graphics.SubCategories.Cast<Category>()
                        .FirstOrDefault(c => c.Name == name);
        // The preview look is applied only when the style is created; an existing preview style
        // keeps whatever look it has.
        var preview = name == "KH_Wiring Preview";
        if (style is null)
        {
            style = _document.Settings.Categories.NewSubcategory(graphics, name);
            style.LineColor = preview ? new Color(217, 84, 30) : new Color(0, 0, 0);
            if (preview) style.SetLineWeight(5, GraphicsStyleType.Projection);
            else Wiring(style);
        }
        else if (name == "KH_Wiring" && AsWeMadeIt(style))
        {
            // A "KH_Wiring" style still exactly as an earlier build made it is brought up to the
            // current wiring look; a style styled by hand is left alone.
            Wiring(style);
        }
        return style.GetGraphicsStyle(GraphicsStyleType.Projection);
    }

    private bool AsWeMadeIt(Category style)
    {
        var weight = style.GetLineWeight(GraphicsStyleType.Projection);
        var pattern = style.GetLinePatternId(GraphicsStyleType.Projection);
        // When the dash pattern is missing, dash is null and the weight-6 case can never match.
        var dash = LinePatternElement.GetLinePatternElementByName(_document, DashName)?.Id;
        // These are the two appearances older builds produced: solid at weight 3, or dashed at
        // weight 6. Anything else counts as edited by hand.
        return (weight == 3 && pattern == LinePatternElement.GetSolidPatternId())
            || (weight == 6 && pattern == dash);               // dash thickness (preview-era files)
    }

    /// <summary>
    /// THE WIRING LOOK — weight 3, dashed.
    /// </summary>
    private void Wiring(Category style)
    {
        // Wiring writes weight 3 with the dash, so a style that has been upgraded no longer
        // matches either test above.
        style.SetLineWeight(3, GraphicsStyleType.Projection);
        style.SetLinePatternId(DashPattern(), GraphicsStyleType.Projection);
    }
}
