/*
 * Sets up contour display on Revit Toposolids. It decides whether a ground element is existing or
 * finished, then builds or reuses the named line subcategories, text note types and filled region
 * types used to draw and label contours. Heights are handled in metres and converted to and from
 * Revit feet with 0.3048. TextAt opens its own transaction. Subcategories, Apply, ShowContours,
 * TextType and OutsideType change the document without starting one, so their caller must already
 * hold an open transaction.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Obtalix.Core.Contour;
using System.IO;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Obtalix.Revit.Adapter
{
    public static class RevitContour
    {
        public const string ExistingMinor = "Contour Existing Minor(เส้นชั้นดินเดิม รอง)";
        public const string ExistingMajor = "Contour Existing Major(เส้นชั้นดินเดิม หลัก)";
        public const string FinishedMinor = "Contour New Minor(เส้นชั้นดินใหม่ รอง)";
        public const string FinishedMajor = "Contour New Major(เส้นชั้นดินใหม่ หลัก)";
        public const string ExistingText = "Contour Label Existing(ป้ายเส้นชั้นดินเดิม)";
        public const string FinishedText = "Contour Label New(ป้ายเส้นชั้นดินใหม่)";
        static readonly Color Brown = new Color(122, 98, 72);
        static readonly Color Blue = new Color(31, 111, 209);

       
        /// <summary>
        /// A ground counts as finished when RevitPond.Record returns a record for it, or when its
        /// type name passes IsFinishedType. A missing type yields an empty name, which fails the
        /// name test.
        /// </summary>
        public static bool IsFinished(Element ground) => RevitPond.Record(ground) != null
            || IsFinishedType(ground.Document.GetElement(ground.GetTypeId())?.Name ?? "");

        public static bool IsFinishedType(string type) => type == "Finished Ground(ผิวดินใหม่)"
            || type.Contains("Finish", StringComparison.OrdinalIgnoreCase)
            || type.Contains("ผิวดินใหม่", StringComparison.Ordinal);

        // ช่วงความสูงของดินทุกก้อนที่ใช้ type นี้ เป็นหน่วยเมตร
        public static (double min, double max)? Reach(Document document, ElementId type)
        {
            // The bounds start at opposite extremes so the first box sets both. If no toposolid of
            // this type has a box, low stays above high and null is returned.
            double low = double.MaxValue, high = double.MinValue;
            foreach (Element ground in new FilteredElementCollector(document).OfClass(typeof(Toposolid))
                         .WhereElementIsNotElementType())
                if (ground.GetTypeId() == type)
                {
                    // Passing null gives the model bounding box rather than a view-specific one,
                    // in internal feet.
                    BoundingBoxXYZ box = ground.get_BoundingBox(null);
                    if (box != null)
                    {
                        low = Math.Min(low, box.Min.Z);
                        high = Math.Max(high, box.Max.Z);
                    }
                }
            // For example, boxes spanning Z from 3.0 to 13.0 ft return (0.9144, 3.9624) metres.
            return low > high ? null : (low * 0.3048, high * 0.3048);
        }

        public static void Apply(ToposolidType type, bool finished, (double min, double max) range,
            ContourSettings settings)
        {
            Dictionary<string, Category> cats = Subcategories(type.Document);
            ContourSettings s = settings.Normalised();
            ContourSetting rs = type.GetContourSetting();
            // ToList takes a snapshot first, so items are not removed from the collection while it
            // is being enumerated. Every old item goes, leaving only the two ranges added below.
            foreach (var item in rs.GetContourSettingItems().ToList())
                rs.RemoveItem(item);
            // Metres are converted back to feet; a 0.5 m minor interval becomes about 1.640 ft.
            // Both ranges start at the lowest height, so minor and major lines share one base
            // elevation.
            double lowFt = range.min / 0.3048, highFt = range.max / 0.3048;
            double start = lowFt;
            rs.AddContourRange(start, highFt, s.Minor / 0.3048,
                cats[finished ? FinishedMinor : ExistingMinor].Id);
            rs.AddContourRange(start, highFt, s.Major / 0.3048,
                cats[finished ? FinishedMajor : ExistingMajor].Id);
            type.SetContourSettting(rs);
        }

        /// <summary>
        /// Returns the four contour line subcategories keyed by name and creates any that are
        /// missing. Subcategories that already exist keep whatever colour, weight and pattern they
        /// have now; only newly created ones are styled here.
        /// </summary>
        public static Dictionary<string, Category> Subcategories(Document document)
        {
            Category parent = Category.GetCategory(document, BuiltInCategory.OST_Toposolid);
            // Uses the document's pattern named "Dash" when it exists, otherwise the solid
            // pattern.
            ElementId dash = LinePatternElement.GetLinePatternElementByName(document, "Dash")?.Id
                ?? LinePatternElement.GetSolidPatternId();
            // Each entry holds name, colour, projection line weight and dashed. Existing ground is
            // brown and dashed, finished ground is blue and solid, and major lines are weight 3
            // against 1 for minor.
            var meta = new[]
            {
                (ExistingMinor, Brown, 1, true), (ExistingMajor, Brown, 3, true),
                (FinishedMinor, Blue, 1, false), (FinishedMajor, Blue, 3, false)
            };
            var result = new Dictionary<string, Category>();
            foreach (var (name, color, weight, dashed) in meta)
            {
                Category c = parent.SubCategories.Contains(name) ? parent.SubCategories[name] : null;
                if (c == null)
                {
                    c = document.Settings.Categories.NewSubcategory(parent, name);
                    c.LineColor = color;
                    c.SetLineWeight(weight, GraphicsStyleType.Projection);
                    c.SetLinePatternId(dashed ? dash : LinePatternElement.GetSolidPatternId(),
                        GraphicsStyleType.Projection);
                }
                result[name] = c;
            }
            return result;
        }

        // เปิดเส้นชั้นให้เห็นในวิวนี้ (หมวด Toposolid และหมวดย่อยเส้นชั้น) — false เมื่อ View Template
        // คุมการมองเห็นหมวดของโมเดลไว้และซ่อนหมวดใดหมวดหนึ่งอยู่ ซึ่งแก้จากวิวไม่ได้
        public static bool ShowContours(Document document, View view)
        {
            // Collects the Toposolid category plus the four contour subcategories. Subcategories
            // may create those here, which needs the caller's transaction.
            var ids = new List<ElementId> { Category.GetCategory(document, BuiltInCategory.OST_Toposolid).Id };
            ids.AddRange(Subcategories(document).Values.Select(c => c.Id));
            // The template is left as it is: it only decides whether the view can show them.
            if (view.ViewTemplateId != ElementId.InvalidElementId && document.GetElement(view.ViewTemplateId) is View template
                && !template.GetNonControlledTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_MODEL)))
                return ids.All(id => !template.GetCategoryHidden(id));
            // Reached with no template, or with a template that does not control model category
            // visibility. Each hidden category the view allows to be hidden is unhidden, and the
            // method reports success.
            foreach (ElementId id in ids)
                if (view.CanCategoryBeHidden(id) && view.GetCategoryHidden(id))
                    view.SetCategoryHidden(id, false);
            return true;
        }

        public static ElementId TextType(Document document, bool finished)
        {
            string name = finished ? FinishedText : ExistingText;
            var all = new FilteredElementCollector(document).OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>().ToList();
            var found = all.FirstOrDefault(t => t.Name == name);
            if (found != null) return found.Id;

            // Starts from the document's default text type when found, otherwise the first text
            // type. First throws when the document has no text note type at all.
            TextNoteType template = all.FirstOrDefault(t => t.Id == document.GetDefaultElementTypeId(
                ElementTypeGroup.TextNoteType)) ?? all.First();
            var type = (TextNoteType)template.Duplicate(name);
            Color color = finished ? Blue : Brown;
            // Text size is 2 mm expressed in feet (about 0.00656 ft); the leader weight below is
            // 0.3 mm in feet.
            type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(0.002 / 0.3048);
            type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(1.0);
            type.get_Parameter(BuiltInParameter.LEADER_OFFSET_SHEET)?.Set(0);
            // Revit packs colour with red in the low byte, then green, then blue. Blue (31, 111,
            // 209) becomes 31 + 111·256 + 209·65536 = 13725471.
            type.get_Parameter(BuiltInParameter.TEXT_COLOR)?.Set(
                color.Red | (color.Green << 8) | (color.Blue << 16));
            type.get_Parameter(BuiltInParameter.LEADER_LINE_WEIGHT)?.Set(0.0003 / 0.3048);
            return type.Id;
        }

        // ป้ายระดับ ณ จุดที่เลือก หมุนตาม tangent กลับตัวถ้าอ่านกลับหัว
        public static string TextAt(Document document, View view, Toposolid ground, Reference picked,
            double minor)
        {
            XYZ point = picked.GlobalPoint;
            XYZ right = view.RightDirection;
            if (ground.GetGeometryObjectFromReference(picked) is Face face)
            {
                IntersectionResult projected = face.Project(point);
                if (projected != null)
                {
                    XYZ normal = face.ComputeNormal(projected.UVPoint);
                    // Turning the face normal 90° in plan gives a horizontal direction along the
                    // contour. A flat face has a vertical normal, so this length is near zero and
                    // the view's right direction is kept.
                    XYZ tangent = new XYZ(-normal.Y, normal.X, 0);
                    if (tangent.GetLength() > 1e-6) right = tangent.Normalize();
                }
            }
            // The picked point is moved into shared coordinates with the inverse of the project
            // location transform. Its Z is converted to metres and passed with the minor interval
            // to ContourText.Level before formatting.
            string text = ContourText.Format(ContourText.Level(
                document.ActiveProjectLocation.GetTotalTransform().Inverse.OfPoint(point).Z * 0.3048, minor));
            // Measures the label direction as an angle in the view plane, taken from the view's
            // right direction toward its up direction.
            double rotation = ContourText.Upright(Math.Atan2(
                right.DotProduct(view.UpDirection), right.DotProduct(view.RightDirection)));

            using var tx = new Transaction(document, "Contour: ป้ายระดับ " + text);
            tx.Start();
            // Z is set to the view origin so the note sits in the view plane above the picked X
            // and Y.
            TextNote.Create(document, view.Id, new XYZ(point.X, point.Y, view.Origin.Z), text,
                new TextNoteOptions(TextType(document, IsFinished(ground)))
                {
                    HorizontalAlignment = HorizontalTextAlignment.Center,
                    VerticalAlignment = VerticalTextAlignment.Middle,
                    Rotation = rotation
                });
            tx.Commit();
            return text;
        }

        
        /// <summary>
        /// OutsideType indexes this list with kind: 0 is water, 1 is building, 2 is other. Only the
        /// building entry asks for a hatch.
        /// </summary>
        public static IReadOnlyList<(string name, string label, Color color, bool hatch)> Outside { get; } =
            [
                ("Contour Outside Water(แหล่งน้ำ)", "แหล่งน้ำ", new Color(190, 220, 247), false),
                ("Contour Outside Building(อาคาร)", "อาคาร", new Color(150, 150, 150), true),
                ("Contour Outside Other(นอกสำรวจ)", "นอกสำรวจ", new Color(225, 225, 225), false)
            ];

        /// <summary>
        /// A kind outside 0 to 2 makes the indexer throw.
        /// </summary>
        public static ElementId OutsideType(Document document, int kind)
        {
            var (name, label, color, fill) = Outside[kind];
            var all = new FilteredElementCollector(document).OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>().ToList();
            var found = all.FirstOrDefault(t => t.Name == name);
            if (found != null)
            {
                // A reused type is forced to masking so that it hides what lies behind it, just
                // like a newly made one.
                if (!found.IsMasking) found.IsMasking = true;
                return found.Id;
            }

            // Duplicates the first filled region type; First throws if the document has none.
            var type = (FilledRegionType)all.First().Duplicate(name);
            ElementId solid = FillPatternElement
                .GetFillPatternElementByName(document, FillPatternTarget.Drafting, "<Solid fill>")?.Id;
            // Takes the first of these hatch names present in the document. The building type
            // falls back to solid when none exists, and the pattern becomes invalid if solid is
            // missing too.
            ElementId hatch = new[] { "Diagonal up", "Diagonal Up", "Diagonal crosshatch", "Crosshatch" }
                .Select(n => FillPatternElement.GetFillPatternElementByName(document,
                    FillPatternTarget.Drafting, n)?.Id).FirstOrDefault(id => id != null);
            type.ForegroundPatternId = (fill ? (hatch ?? solid) : solid) ?? ElementId.InvalidElementId;
            type.ForegroundPatternColor = color;
            type.BackgroundPatternId = ElementId.InvalidElementId;
            type.IsMasking = true; // physical element หาย/เห็น ต้องเขียนที่ type เท่านั้น
            return type.Id;
        }

        public static int OutsideCount(Document document, View view)
        {
            var names = Outside.Select(o => o.name).ToHashSet();
            // The view-scoped collector only counts filled regions visible in this view whose type
            // name is one of the three outside names.
            return new FilteredElementCollector(document, view.Id).OfClass(typeof(FilledRegion))
                .Count(r => names.Contains(document.GetElement(r.GetTypeId())?.Name ?? ""));
        }
    }

}
