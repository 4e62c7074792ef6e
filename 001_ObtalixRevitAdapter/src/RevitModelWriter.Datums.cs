/*
 * Writes datums, annotations, sheets, revisions and slabs into the Revit document held in
 * _document, and removes them again. Most public methods take GlobalId strings and look them up
 * through Resolve. Resolve checks the project information element first and then a dictionary of
 * every element and element type, which is built on first use and kept for the life of the writer.
 * Because that index is built only once, sheets and revisions created here are also remembered in
 * _sheetsByNumber and _revisionsByKey, which FindSheet and FindRevision search before anything
 * else. Failures are reported as InvalidOperationException with a message meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.FloorSlab;
using Obtalix.Core.GridLevels;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Sheets;
using Level = Autodesk.Revit.DB.Level;
using IndependentTag = Autodesk.Revit.DB.IndependentTag;
using Grid = Autodesk.Revit.DB.Grid;
using DatumPoint = Obtalix.Core.GridLevels.PointMm;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Naming;
using Obtalix.Core.ProjectInfo;
using Obtalix.Core.Setup;
using Obtalix.Core.Tags;

namespace Obtalix.Revit.Adapter
{
    public sealed partial class RevitModelWriter
    {
        /// <summary>
                /// ลบมิติหรือข้อความที่โปรแกรมวาดไว้ก่อนหน้าในวิวนั้น เพื่อให้ปรับแบบได้โดยไม่ต้องสั่งลบเอง id คือ Identity ขององค์ประกอบนั้น
                /// </summary>
        public void RemoveManagedElement(string viewGlobalId, string khElementId)
        {
            // Resolve itself throws for an unknown id, so this test only rejects an element that
            // is not a view.
            if (Resolve(viewGlobalId) is not View view)
            {
                throw new InvalidOperationException("สิ่งที่เลือกไม่ใช่วิว จึงลบมิติเดิมไม่ได้");
            }

            // Searches only dimensions and text notes visible in the view. An element qualifies
            // when its stored marker carries the requested KhElementId and passes
            // IsOnItsOwnElement against the element's own UniqueId, which PlaceDimension writes
            // into the record as RevitUniqueId.
            var current = new FilteredElementCollector(_document, view.Id)
                .WherePasses(new ElementMulticlassFilter([typeof(Dimension), typeof(TextNote)]))
                .FirstOrDefault(element =>
                {
                    var marker = ManagedElementStorage.Read(element);
                    return marker is not null
                        && marker.KhElementId == khElementId
                        && marker.IsOnItsOwnElement(element.UniqueId);
                }) ?? throw new InvalidOperationException("ไม่พบของเดิมในวิว " + view.Name + " — อาจถูกลบไปแล้ว");
            // Only the first match is deleted, so if several elements carry the same KhElementId,
            // the others stay.
            _document.Delete(current.Id);
        }

                /// <summary>
                /// สร้างระดับชั้นใหม่ตามความสูง แล้วให้เห็นเฉพาะเม็ดกลมด้านเดียวในวิวด้านและวิวตัด
                /// </summary>
        public void CreateLevel(string name, int elevationMm)
        {
            // Level.Create works in feet, so the millimetre elevation is converted first. The
            // level exists before the rename is attempted.
            var level = Level.Create(_document, Units.ToFeet(elevationMm));
            try
            {
                level.Name = name;
            }
            catch (Exception)
            {
                throw new InvalidOperationException("ชื่อระดับ " + name + " ใช้ไม่ได้หรือซ้ำกับของที่มีอยู่ — เปลี่ยนชื่อในตารางแล้วลองใหม่");
            }

            // Regenerates so that the new level has view curves for ShowBubbleOnly to read.
            _document.Regenerate();
            // Plans are skipped. In every other view, the end whose position along the view's
            // right direction is smaller gets the bubble, which is the left end on screen. For
            // example, ends at 0 and 50 along RightDirection keep End0; ends at 50 and 0 keep
            // End1; a tie keeps End0.
            foreach (var view in DatumViews().Where(view => view is not ViewPlan))
            {
                ShowBubbleOnly(level, view, (a, b) => a.DotProduct(view.RightDirection) <= b.DotProduct(view.RightDirection));
            }
        }

                /// <summary>
                /// เปลี่ยนความสูงของระดับชั้นเดิม โดยไม่สร้างระดับซ้ำ
                /// </summary>
        public void MoveLevel(string levelGlobalId, int elevationMm)
        {
            if (Resolve(levelGlobalId) is not Level level)
            {
                throw new InvalidOperationException("ไม่พบระดับนี้ในไฟล์ — อาจถูกลบไประหว่างนี้");
            }
            // A pinned level is refused before its elevation is changed.
            if (level.Pinned)
            {
                throw new InvalidOperationException("ระดับ " + level.Name + " ถูกปักหมุด (pin) ไว้ — ถอดหมุดแล้วลองใหม่");
            }

            level.Elevation = Units.ToFeet(elevationMm);
        }

                /// <summary>
                /// สร้างเส้นกริดใหม่ และให้เห็นเฉพาะหมายเลขทั้งแปลน/ด้าน/ตัด
                /// </summary>
        public void CreateGrid(string name, DatumPoint start, DatumPoint end)
        {
            // Both ends are converted from millimetres and placed at Z zero.
            var grid = Grid.Create(_document, Line.CreateBound(ToXyz(start, 0), ToXyz(end, 0)));
            try
            {
                grid.Name = name;
            }
            catch (Exception)
            {
                throw new InvalidOperationException("ชื่อกริด " + name + " ใช้ไม่ได้หรือซ้ำกับของที่มีอยู่ — เปลี่ยนชื่อในรายการแล้วลองใหม่");
            }

            // Regenerates so that GetCurvesInView returns curves for the new grid.
            _document.Regenerate();
            foreach (var view in DatumViews())
            {
                // In plans End1 always carries the number. In elevations and sections the lower
                // end (smaller Z) carries it, and a tie keeps End0.
                if (view is ViewPlan)
                {
                    ShowBubbleOnly(grid, view, DatumEnds.End1);
                    continue;
                }

                ShowBubbleOnly(grid, view, (a, b) => a.Z <= b.Z);
            }
        }

                /// <summary>
                /// ย้ายกริดเดิมไปตำแหน่งใหม่ในระดับเดิม โดยไม่สร้างกริดซ้ำ
                /// </summary>
        public void MoveGrid(string gridGlobalId, DatumPoint start, DatumPoint end)
        {
            var current = Resolve(gridGlobalId);
            // Only straight grids can be moved, because the new position is worked out against a
            // Line.
            if (current is not Grid grid || grid.Curve is not Line line)
            {
                throw new InvalidOperationException("ไม่พบกริดเส้นตรงนี้ในไฟล์ — อาจถูกลบหรือแก้เป็นเส้นโค้งไประหว่างนี้");
            }
            if (grid.Pinned)
            {
                throw new InvalidOperationException("กริด " + grid.Name + " ถูกปักหมุด (pin) ไว้ — ถอดหมุดแล้วลองใหม่");
            }

            // Both target points take the Z of the grid's current start, so the move below is
            // purely horizontal.
            var desiredStart = ToXyz(start, line.GetEndPoint(0).Z);
            var desiredEnd = ToXyz(end, line.GetEndPoint(0).Z);
            // Swaps the target ends when they point against the grid's current direction, so the
            // resized curve keeps the same sense. For example, a line with direction (1,0,0) and
            // targets from X=10 to X=0 gives a dot product of -10, so the ends are swapped.
            if (line.Direction.DotProduct(desiredEnd - desiredStart) < 0)
            {
                (desiredStart, desiredEnd) = (desiredEnd, desiredStart);
            }

            // The move is the offset from the closest point on the current line to the target
            // start. For example, a line along X at Y=0 and a target start of (5,3) give a move of
            // (0,3). This puts the grid onto the target line before its extent is changed.
            var move = desiredStart - line.Project(desiredStart).XYZPoint;
            if (!move.IsZeroLength())
            {
                ElementTransformUtils.MoveElement(_document, grid.Id, move);
            }

            // Regenerates so the moved curve is what the plan reports.
            _document.Regenerate();
            // Uses the first non-template plan where the grid can appear. The Model extent set
            // there is the grid's 3D extent, not a per-view override.
            var plan = new FilteredElementCollector(_document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(candidate => !candidate.IsTemplate && grid.CanBeVisibleInView(candidate))
                ?? throw new InvalidOperationException("ย้ายกริด " + grid.Name + " แล้ว แต่ปรับความยาวไม่ได้เพราะไฟล์ยังไม่มีผังพื้นที่เห็นกริดนี้");
            // Keeps the Z that Revit reports for the grid in that plan, so the new curve lies in
            // the same plane as the moved grid, and takes only X and Y from the targets.
            var z = (grid.GetCurvesInView(DatumExtentType.Model, plan).FirstOrDefault()
                ?? throw new InvalidOperationException($"อ่านเส้นของกริด {grid.Name} ในวิว {plan.Name} ไม่ได้")).GetEndPoint(0).Z;
            grid.SetCurveInView(DatumExtentType.Model, plan, Line.CreateBound(new XYZ(desiredStart.X, desiredStart.Y, z), new XYZ(desiredEnd.X, desiredEnd.Y, z)));
        }

                /// <summary>
                /// แก้พารามิเตอร์แบบข้อความของ type — หา parameter ด้วย key แทนชื่อ
                /// </summary>
        public void SetTypeText(string typeGlobalId, string parameterKey, string value)
        {
            if (Resolve(typeGlobalId) is not ElementType type)
            {
                throw new InvalidOperationException("ไม่พบ type นี้ในไฟล์ — อาจถูกลบไประหว่างนี้");
            }
            // The parameter is looked up by key through TypeParameters.Find rather than by display
            // name. A null result means the type no longer has it.
            var parameter = TypeParameters.Find(type, parameterKey)
                ?? throw new InvalidOperationException("type " + type.Name + " ไม่มีพารามิเตอร์นี้แล้ว");
            // Only writable string parameters are changed, so Set receives a value of the matching
            // storage type.
            if (parameter.IsReadOnly || parameter.StorageType != StorageType.String)
            {
                throw new InvalidOperationException(parameter.Definition.Name + " ของ " + type.Name + " แก้ไม่ได้");
            }
            parameter.Set(value);
        }

        /// <summary>
                /// ตั้งชื่อใหม่ให้ type ผ่าน Element.Name
                /// </summary>
        public void RenameType(string typeGlobalId, string newName)
        {
            if (Resolve(typeGlobalId) is not ElementType type)
            {
                throw new InvalidOperationException("ไม่พบ type นี้ในไฟล์ — อาจถูกลบไประหว่างนี้");
            }
            try
            {
                // Any failure of the rename is replaced with one user message that names the
                // requested name.
                type.Name = newName;
            }
            catch (Exception)
            {
                throw new InvalidOperationException("ตั้งชื่อ " + newName + " ไม่ได้ — ชื่อซ้ำกับ type อื่นหรือมีตัวอักษรที่ Revit ไม่รับ");
            }
        }
                /// <summary>
                /// ตั้งค่าพารามิเตอร์ built-in ของอิลิเมนต์ (ข้อมูลโครงการ) ตามชื่อ
                /// </summary>
        public void SetParameter(string globalId, string builtInParameter, string value)
        {
            var element = Resolve(globalId);
            // Resolve throws first for an unknown id. Find returning null or a read-only parameter
            // both produce the same error.
            var parameter = BuiltInParameters.Find(element, builtInParameter);
            if (parameter is null || parameter.IsReadOnly)
            {
                throw new InvalidOperationException(builtInParameter + " ของ " + element.Name + " แก้ไม่ได้");
            }
            parameter.Set(value);
        }

                /// <summary>
                /// เก็บข้อมูลโครงการทั้งก้อนไว้ในไฟล์ (ครั้งแรก = เพิ่มโครงการ)
                /// </summary>
        public void SaveProjectInfo(ProjectInfoRecord record) => ProjectInfoStorage.Write(_document, record);

                /// <summary>
                /// สร้างชีตใหม่ด้วย titleblock ที่เลือก แล้วตั้งเลขและชื่อ
                /// </summary>
        public void CreateSheet(string number, string name, string titleblockGlobalId)
        {
            if (Resolve(titleblockGlobalId) is not FamilySymbol titleblock)
            {
                throw new InvalidOperationException("ไม่พบ titleblock ที่เลือกในไฟล์นี้");
            }
            // The sheet is created before its number and name are set, so it exists even when
            // setting them fails.
            var sheet = ViewSheet.Create(_document, titleblock.Id);
            try
            {
                sheet.SheetNumber = number;
                sheet.Name = name;
            }
            catch (Exception)
            {
                throw new InvalidOperationException("เลขชีต " + number + " ซ้ำกับชีตที่มีอยู่หรือใช้ไม่ได้");
            }
            // Cached under the requested number, so FindSheet returns this sheet without searching
            // the document.
            _sheetsByNumber[number] = sheet;
        }

                /// <summary>
                /// วางวิวลงชีต ตรงกลางกรอบที่วางแผนไว้ (วัดจากมุมล่างซ้ายของ titleblock)
                /// </summary>
        public void PlaceView(string sheetNumber, string viewGlobalId, LayoutFrame frame)
        {
            // FindSheet throws when no sheet matches the number.
            var sheet = FindSheet(sheetNumber);
            if (Resolve(viewGlobalId) is not View view)
            {
                throw new InvalidOperationException("สิ่งที่เลือกไม่ใช่วิว จึงวางบนชีตไม่ได้");
            }
            // Checked first so that a refused placement gives a user message instead of a Revit
            // exception.
            if (!Viewport.CanAddViewToSheet(_document, sheet.Id, view.Id))
            {
                throw new InvalidOperationException("วิว " + view.Name + " วางบนชีต " + sheetNumber + " ไม่ได้ — อาจอยู่บนชีตอื่นแล้ว");
            }
            // The frame values are added without conversion, so they must already be in sheet
            // feet, measured from the title block's lower-left corner. For example, area MinX 0.1,
            // frame X 0.2 and width 0.4 put the viewport centre at X 0.5.
            var area = PlacementArea(sheet);
            Viewport.Create(_document, sheet.Id, view.Id,
                new XYZ(area.MinX + frame.X + frame.Width / 2, area.MinY + frame.Y + frame.Height / 2, 0));
        }

                /// <summary>
                /// เปลี่ยนมาตราส่วนของวิว
                /// </summary>
        public void SetViewScale(string viewGlobalId, int scale)
        {
            if (Resolve(viewGlobalId) is not View view)
            {
                throw new InvalidOperationException("สิ่งที่เลือกไม่ใช่วิว จึงตั้งมาตราส่วนไม่ได้");
            }
            // The scale is the denominator, so 100 means 1:100.
            view.Scale = scale;
        }

                /// <summary>
                /// สร้าง revision ใหม่ จำไว้ด้วย key ให้คำสั่งแนบชีตที่ตามมาหาเจอ
                /// </summary>
        public void CreateRevision(string key, string date, string description, string issuedBy)
        {
            var revision = Autodesk.Revit.DB.Revision.Create(_document);
            revision.RevisionDate = date;
            revision.Description = description;
            revision.IssuedBy = issuedBy;
            // Cached by the caller's key, which FindRevision checks before treating the key as a
            // GlobalId.
            _revisionsByKey[key] = revision;
        }

                /// <summary>
                /// แนบ revision เข้ากับชีต โดยคง revision ที่ชีตมีอยู่แล้ว
                /// </summary>
        public void AddRevisionToSheet(string sheetGlobalId, string revisionKey)
        {
            if (Resolve(sheetGlobalId) is not ViewSheet sheet)
            {
                throw new InvalidOperationException("ไม่พบชีตนี้ในไฟล์ — อาจถูกลบไประหว่างนี้");
            }
            var revision = FindRevision(revisionKey);
            // The current list is read, extended and written back, so revisions already on the
            // sheet are kept. A revision that is already present causes no write.
            var ids = sheet.GetAdditionalRevisionIds();
            if (!ids.Contains(revision.Id))
            {
                ids.Add(revision.Id);
                sheet.SetAdditionalRevisionIds(ids);
            }
        }

                /// <summary>
                /// ทำเครื่องหมาย revision ว่าออกแล้ว
                /// </summary>
        public void MarkRevisionIssued(string revisionGlobalId)
        {
            if (Resolve(revisionGlobalId) is not Autodesk.Revit.DB.Revision revision)
            {
                throw new InvalidOperationException("ไม่พบ revision นี้ในไฟล์ — อาจถูกลบไประหว่างนี้");
            }
            revision.Issued = true;
        }

                /// <summary>
                /// ติด tag ให้อิลิเมนต์ในวิว ที่ตำแหน่งของอิลิเมนต์ ด้วยชนิด tag ที่เลือก (ห้องใช้ tag ห้อง)
                /// </summary>
        public void CreateTag(string viewGlobalId, string elementGlobalId, TagCategory category, string tagTypeGlobalId)
        {
            if (Resolve(viewGlobalId) is not View view)
            {
                throw new InvalidOperationException("สิ่งที่เลือกไม่ใช่วิว จึงติด tag ไม่ได้");
            }
            var element = Resolve(elementGlobalId);
            // The tag type is resolved by id only; its class is not checked here.
            var tagType = Resolve(tagTypeGlobalId).Id;
            // The anchor is the location point, or the middle of the location curve (normalized
            // parameter 0.5). Otherwise it is the centre of the element's bounding box in this
            // view, and an element with none of these throws.
            var at = element.Location switch
            {
                LocationPoint point => point.Point,
                LocationCurve curve => curve.Curve.Evaluate(0.5, true),
                _ => element.get_BoundingBox(view) is { } box ? (box.Min + box.Max) / 2
                    : throw new InvalidOperationException("หาตำแหน่งของ " + element.Name + " ในวิว " + view.Name + " ไม่ได้"),
            };
            // Rooms need NewRoomTag, which takes plan X and Y as a UV. It is created with a
            // default type and then switched to the chosen tag type.
            if (category == TagCategory.Room)
            {
                var tag = _document.Create.NewRoomTag(new LinkElementId(element.Id), new UV(at.X, at.Y), view.Id);
                tag.ChangeTypeId(tagType);
                return;
            }
            // Every other category gets a horizontal IndependentTag without a leader, placed at
            // the anchor.
            IndependentTag.Create(_document, tagType, view.Id, new Reference(element), false, TagOrientation.Horizontal, at);
        }

                /// <summary>
                /// วางมิติผนังตามเป้าที่วางแผนไว้ แล้วจำ id ไว้บนมิติให้ลบ/วาดใหม่ได้
                /// </summary>
        public void CreateWallDimension(string viewGlobalId, IReadOnlyList<DimensionTarget> targets, Point2 start, Point2 end,
            string dimensionTypeGlobalId, string khElementId, DimensionSide side)
        {
            if (Resolve(viewGlobalId) is not View view)
            {
                throw new InvalidOperationException("สิ่งที่เลือกไม่ใช่วิว จึงใส่มิติไม่ได้");
            }
            // Wall ends are found at the face's ends along the dimension's own direction.
            var alongX = Math.Abs(end.X - start.X) >= Math.Abs(end.Y - start.Y);
            var references = new ReferenceArray();
            foreach (var target in targets)
            {
                var element = Resolve(target.GlobalId);
                // Each target kind must match the element's class. A mismatch, or a reference that
                // cannot be found, throws with the element's name.
                var reference = (target.Kind, element) switch
                {
                    (DimensionTargetKind.Grid, Grid grid) => new Reference(grid),
                    (DimensionTargetKind.WallFace, Wall wall) => ExteriorWallGeometry.OuterFaces(wall).FirstOrDefault(),
                    (DimensionTargetKind.WallStart or DimensionTargetKind.WallEnd, Wall wall) =>
                        ExteriorWallGeometry.OuterFaceLine(wall, view) is { } face
                            ? ExteriorWallGeometry.EndReference(wall, view, target.Kind == DimensionTargetKind.WallStart ? face.From : face.To, alongX)
                            : null,
                    (DimensionTargetKind.OpeningLeft, FamilyInstance opening) => opening.GetReferences(FamilyInstanceReferenceType.Left).FirstOrDefault(),
                    (DimensionTargetKind.OpeningRight, FamilyInstance opening) => opening.GetReferences(FamilyInstanceReferenceType.Right).FirstOrDefault(),
                    _ => null,
                } ?? throw new InvalidOperationException("หาจุดอ้างอิงของ " + element.Name + " ในวิว " + view.Name + " ไม่ได้");
                references.Append(reference);
            }
            // The record is built with an empty RevitUniqueId; PlaceDimension fills it in once the
            // dimension exists.
            PlaceDimension(view, references, start, end, dimensionTypeGlobalId,
                new ManagedElementRecord(khElementId, string.Empty, ManagedElementRecord.WallDimension, DimensionSides.ToRecord(side)));
        }

                /// <summary>
                /// วางมิติกริดข้ามเส้นกริดที่เลือก แล้วจำ id ไว้บนมิติให้ลบ/วาดใหม่ได้
                /// </summary>
        public void CreateGridDimension(string viewGlobalId, IReadOnlyList<string> gridGlobalIds, Point2 start, Point2 end,
            string dimensionTypeGlobalId, string khElementId, DimensionSide side)
        {
            if (Resolve(viewGlobalId) is not View view)
            {
                throw new InvalidOperationException("สิ่งที่เลือกไม่ใช่วิว จึงใส่มิติไม่ได้");
            }
            var references = new ReferenceArray();
            foreach (var id in gridGlobalIds)
            {
                // Any id that is not a grid stops the whole dimension before anything is placed.
                references.Append(Resolve(id) is Grid grid
                    ? new Reference(grid)
                    : throw new InvalidOperationException("ไม่พบเส้นกริดนี้ในไฟล์ — อาจถูกลบไประหว่างนี้"));
            }
            PlaceDimension(view, references, start, end, dimensionTypeGlobalId,
                new ManagedElementRecord(khElementId, string.Empty, ManagedElementRecord.GridDimension, DimensionSides.ToRecord(side)));
        }

        /// <summary>
        /// The dimension along start to end (view coordinates, feet) across the references, stamped
        /// with the record on its own unique id.
        /// </summary>
        private void PlaceDimension(View view, ReferenceArray references, Point2 start, Point2 end, string dimensionTypeGlobalId,
            ManagedElementRecord record)
        {
            // The settings-driven choice is no type in the file: it takes the settings' grid dimension type.
            if ((dimensionTypeGlobalId == DimensionTypeChoice.Standard.GlobalId
                    ? RevitStandards.DimensionType(_document, DimensionRole.Grid) : Resolve(dimensionTypeGlobalId)) is not DimensionType type)
            {
                throw new InvalidOperationException("ไม่พบชนิดมิติที่เลือกในไฟล์นี้");
            }
            // Unproject turns the view-coordinate points back into model points to form the
            // dimension line.
            var line = Line.CreateBound(RevitDimensionReader.Unproject(view, start), RevitDimensionReader.Unproject(view, end));
            // NewDimension can return null instead of throwing, so null is turned into an error
            // here.
            var dimension = _document.Create.NewDimension(view, line, references, type)
                ?? throw new InvalidOperationException("Revit วางมิติในวิว " + view.Name + " ไม่ได้");
            // Stamps the marker with the dimension's own UniqueId, which RemoveManagedElement and
            // ClearLayer check through IsOnItsOwnElement.
            ManagedElementStorage.Write(dimension, record with { RevitUniqueId = dimension.UniqueId });
        }

                /// <summary>
                /// ใช้มาตรฐานตัวอักษร/มิติของออฟฟิศกับไฟล์นี้ และเก็บไว้ในไฟล์
                /// </summary>
        public void ApplyStandards(ObtalixStandards standards) => RevitStandards.Save(_document, standards);

        /// <summary>
        /// Non-template floor, ceiling, engineering and area plans, elevations and sections: the
        /// views whose datum bubbles are set when a level or grid is created.
        /// </summary>
        private List<View> DatumViews() => new FilteredElementCollector(_document).OfClass(typeof(View))
            .Cast<View>()
            .Where(view => !view.IsTemplate && view.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Elevation or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section)
            .ToList();

        /// <summary>
        /// The comparison receives End0 and End1 of the datum's view curve; true gives the bubble
        /// to End0, false gives it to End1.
        /// </summary>
        private static void ShowBubbleOnly(DatumPlane datum, View view, Func<XYZ, XYZ, bool> firstIsBubble)
        {
            if (!datum.CanBeVisibleInView(view))
            {
                return;
            }

            // Views where the datum has no view curve are left unchanged.
            var curve = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view).FirstOrDefault();
            if (curve is null)
            {
                return;
            }

            ShowBubbleOnly(datum, view, firstIsBubble(curve.GetEndPoint(0), curve.GetEndPoint(1)) ? DatumEnds.End0 : DatumEnds.End1);
        }

        /// <summary>
        /// Shows the bubble on the chosen end and hides the other, each only where that end can
        /// carry one. Revit argument and operation errors are swallowed, so one unsuitable view
        /// does not stop the loop over the remaining views.
        /// </summary>
        private static void ShowBubbleOnly(DatumPlane datum, View view, DatumEnds end)
        {
            if (!datum.CanBeVisibleInView(view))
            {
                return;
            }

            var other = end == DatumEnds.End0 ? DatumEnds.End1 : DatumEnds.End0;
            try
            {
                if (datum.HasBubbleInView(end, view))
                {
                    datum.ShowBubbleInView(end, view);
                }
                if (datum.HasBubbleInView(other, view))
                {
                    datum.HideBubbleInView(other, view);
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
            }
        }
        /// <summary>
        /// X and Y are converted from millimetres; Z is passed through already in feet.
        /// </summary>
        private static XYZ ToXyz(DatumPoint point, double z) => new(Units.ToFeet(point.X), Units.ToFeet(point.Y), z);
        /// <summary>
        /// Keys from CreateRevision are found in the cache. Any other key is resolved as a
        /// GlobalId, and an element that is not a Revision throws.
        /// </summary>
        private Autodesk.Revit.DB.Revision FindRevision(string key)
            => _revisionsByKey.TryGetValue(key, out var cached)
            ? cached
            : (Resolve(key) as Autodesk.Revit.DB.Revision)
            ?? throw new InvalidOperationException("ไม่พบ revision ที่เลือกในไฟล์นี้ — เปิดหน้าจอใหม่แล้วลองอีกครั้ง");

        /// <summary>The part of a sheet views may be placed on, in sheet feet.</summary>
        private sealed record SheetArea(double MinX, double MinY, double MaxX, double MaxY);

        /// <summary>
        /// The first title block instance on the sheet defines the area. Its bounding box in the
        /// sheet view gives the corners in sheet feet.
        /// </summary>
        private SheetArea PlacementArea(ViewSheet sheet)
        {
            var titleBlock = new FilteredElementCollector(_document, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .FirstElement()
                ?? throw new InvalidOperationException("ชีต " + sheet.SheetNumber + " ไม่มี titleblock จึงไม่รู้ขอบเขตที่จะวางวิว");
            var box = titleBlock.get_BoundingBox(sheet)
                ?? throw new InvalidOperationException("อ่านขอบเขตของ titleblock บนชีต " + sheet.SheetNumber + " ไม่ได้");
            return new SheetArea(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
        }

        /// <summary>
        /// A cached sheet wins. Otherwise sheet numbers are compared trimmed and ignoring case, and
        /// the match is cached under the number exactly as requested.
        /// </summary>
        private ViewSheet FindSheet(string number)
        {
            if (_sheetsByNumber.TryGetValue(number, out var cached))
            {
                return cached;
            }

            var sheet = new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(candidate => string.Equals(candidate.SheetNumber?.Trim(), number.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("ไม่พบชีต " + number + " ในไฟล์นี้");
            _sheetsByNumber[number] = sheet;
            return sheet;
        }
            
        private Element Resolve(string globalId)
        {
            // ตรวจ ProjectInfo ก่อน โดยไม่ต้องสร้างดัชนี element ทั้งไฟล์
            var project = _document.ProjectInformation;
            // A match on the project information element returns it without building the full
            // index.
            if (GlobalIds.Of(_document, project) == globalId)
            {
                return project;
            }

            // The index is built on the first lookup that needs it and is never rebuilt, so
            // elements created after that are not found here.
            _byGlobalId ??= BuildIndex();
            return _byGlobalId.TryGetValue(globalId, out var element)
                ? element
                : throw new InvalidOperationException("ไม่พบอิลิเมนต์ที่มี GlobalId " + globalId + " ในไฟล์นี้");
        }

        /// <summary>
        /// Maps each GlobalId to its element with ordinal comparison. When two elements give the
        /// same id, the later one overwrites the earlier. Elements whose GlobalId cannot be
        /// computed are skipped silently.
        /// </summary>
        private Dictionary<string, Element> BuildIndex()
        {
            var index = new Dictionary<string, Element>(StringComparer.Ordinal);
            void Add(FilteredElementCollector elements)
            {
                foreach (var element in elements)
                {
                    try
                    {
                        index[GlobalIds.Of(_document, element)] = element;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Instances first, then element types, so type ids such as titleblocks, tag types and
            // dimension types can be resolved too.
            Add(new FilteredElementCollector(_document).WhereElementIsNotElementType());
            Add(new FilteredElementCollector(_document).WhereElementIsElementType());
            return index;
        }
        /// <summary>
                /// วางพื้นตามขอบของช่องพื้นที่ระดับที่กำหนด แล้ววางสัญลักษณ์ทิศทางพาด (หรือ tag) และ Analytical Panel เมื่อเลือกไว้
                /// </summary>
        public SlabMade PlaceSlab(SlabBay bay, ElementId floorTypeId, Level level, double topMm,
            View view, ElementId tagTypeId, bool spanDirection, SlabPoint tagAt,
            bool analytical, IReadOnlyDictionary<string, ElementId> beams)
        {
            // A null or invalid floor type falls back to LorrivanFloorType, which finds or creates
            // the default slab type.
            var type = floorTypeId is not null && floorTypeId != ElementId.InvalidElementId ? floorTypeId : LorrivanFloorType();

            // The outline is drawn at the level's project elevation. The height-above-level
            // parameter then takes the difference to the requested top; for example, a top of 12
            // ft on a level at 10 ft sets an offset of 2 ft.
            var z = level.ProjectElevation;
            var floor = Floor.Create(_document, [Loop(bay.Outline, z)], type, level.Id, true, null, 0);
            floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(Units.ToFeet(topMm) - z);

            // Regenerates so the new floor can be referenced by the tag or span symbol.
            _document.Regenerate();

            ElementId panel = null;
            if (tagTypeId is not null && tagTypeId != ElementId.InvalidElementId)
            {
                // The requested point is used only when it lies inside the bay outline; otherwise
                // SlabFinder.LabelPoint chooses one.
                var spot = SlabFinder.Covered([bay.Outline], tagAt.X, tagAt.Y) ? tagAt : SlabFinder.LabelPoint(bay.Outline);
                var spotXyz = new XYZ(Units.ToFeet(spot.X), Units.ToFeet(spot.Y), z);
                // The panel variable holds the annotation's id: a span direction symbol when
                // spanDirection is set, otherwise an IndependentTag on the floor.
                panel = spanDirection
                    ? SpanDirectionSymbol.Create(_document, view.Id, new LinkElementId(floor.Id), spotXyz, tagTypeId).Id
                    : IndependentTag.Create(_document, tagTypeId, view.Id, new Reference(floor), false, TagOrientation.Horizontal, spotXyz).Id;
            }

            ElementId line = null;
            if (analytical)
            {
                var associations = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(_document);
                // Each bay beam id is mapped through beams to a physical beam and then to its
                // associated analytical member. Ids that are missing or not single-curve members
                // drop out. Each remaining member contributes the average Z of its two ends.
                var midlines = bay.BeamIds
                    .Select(id => beams.TryGetValue(id, out var beam) ? associations.GetAssociatedElementId(beam) : null)
                    .Select(id => id is not null && id != ElementId.InvalidElementId ? _document.GetElement(id) : null)
                    .OfType<AnalyticalMember>()
                    .Where(member => member is not null && member.IsSingleCurve())
                    .Select(member => (member.GetCurve().GetEndPoint(0).Z + member.GetCurve().GetEndPoint(1).Z) / 2)
                    .ToList();
                // Thickness is the compound structure width of the floor type, or 100 mm when the
                // type or its structure is not available.
                var thicknessFeet = _document.GetElement(type) is FloorType floorType ? floorType.GetCompoundStructure()?.GetWidth() ?? Units.ToFeet(100) : Units.ToFeet(100);
                var topFeet = Units.ToFeet(topMm);
                // With beam midlines, the plate sits at their average, so midlines at 10 and 10.5
                // ft give 10.25 ft. Without them it sits half a thickness below the top; for
                // example, a top of 10 ft and a thickness of 0.5 ft give 9.75 ft.
                var plateFeet = midlines.Count > 0 ? midlines.Average() : topFeet - (thicknessFeet / 2);
                var outline = Loop(bay.Axis, plateFeet);

                // An analytical panel already associated with this floor is reshaped. Otherwise a
                // new one is created and associated, so the floor does not end up with a second
                // panel.
                var existing = associations.GetAssociatedElementId(floor.Id);
                AnalyticalPanel panel2;
                if (existing is not null && existing != ElementId.InvalidElementId && _document.GetElement(existing) is AnalyticalPanel revise)
                {
                    panel2 = revise;
                    revise.SetOuterContour(outline);
                }
                else
                {
                    panel2 = AnalyticalPanel.Create(_document, outline);
                    associations.AddAssociation(panel2.Id, floor.Id);
                }
                // The floor role is set only when Revit accepts it for this panel.
                if (panel2.IsValidStructuralRole(AnalyticalStructuralRole.StructuralRoleFloor))
                {
                    panel2.StructuralRole = AnalyticalStructuralRole.StructuralRoleFloor;
                }
                panel2.Thickness = thicknessFeet;
                 line = panel2.Id;
            }
             // The line variable carries the analytical panel id into the result, after the floor
             // id and the annotation id.
             return new SlabMade(floor.Id, panel, line, null);
        }
        /// <summary>
        /// Returns the named 100 mm slab type when one exists, stamping its assembly code on each
        /// call. Otherwise it duplicates the first non-foundation floor type in collector order and
        /// gives the copy a single 100 mm structural layer, the type mark and its own stamp.
        /// </summary>
        public ElementId LorrivanFloorType()
        {
            var types = new FilteredElementCollector(_document).OfClass(typeof(FloorType)).Cast<FloorType>().Where(t => !t.IsFoundationSlab).ToList();
            var existing = types.FirstOrDefault(t => LorrivanNames.Is(t.Name, "FloorSlab(พื้นหล่อในที่)_100mm"));
            if (existing is not null)
            {
                StampLorrivanAssemblyCode(existing, existing.FamilyName);
                return existing.Id;
            }

            var own = types.FirstOrDefault()
                ?? throw new InvalidOperationException("ไฟล์นี้ไม่มี Floor Type ให้คัดลอก");
            var made = (FloorType)own.Duplicate("FloorSlab(พื้นหล่อในที่)_100mm");
            var structure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, Units.ToFeet(100), TieMaterial());
            // With one layer, index 0 is the structural layer.
            structure.EndCap = EndCapCondition.None;
            structure.StructuralMaterialIndex = 0;
            made.SetCompoundStructure(structure);
            made.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.Set("FloorSlab(พื้นหล่อในที่)_100mm");
            StampMadeType(made, made.FamilyName);
            return made.Id;
        }
        /// <summary>
        /// Closes the loop by joining the last point back to the first; four points give edges 0-1,
        /// 1-2, 2-3 and 3-0. Two equal consecutive points would make a zero-length line, which
        /// Line.CreateBound rejects.
        /// </summary>
        private static CurveLoop Loop(IReadOnlyList<SlabPoint> points, double z)
        {
            var loop = new CurveLoop();
            for (var i = 0; i < points.Count; i++)
            {
                var from = points[i];
                var to = points[(i + 1) % points.Count];
                loop.Append(Line.CreateBound(new XYZ(Units.ToFeet(from.X), Units.ToFeet(from.Y), z), new XYZ(Units.ToFeet(to.X), Units.ToFeet(to.Y), z)));
            }
            return loop;
        }
        /// <summary>
                /// ลบของที่โปรแกรมเคยวาดไว้ในวิว เฉพาะชั้น (Purpose) และแหล่งที่มา (Source) ที่กำหนด
                /// </summary>
        public void ClearLayer(string layer, string viewId, IReadOnlyList<string> sources)
        {
            var view = LayerView(viewId);
            // Sources are matched with ordinal comparison.
            var wanted = sources.ToHashSet(StringComparer.Ordinal);
            // Only elements owned by the view are candidates. Each must carry a marker with the
            // given Purpose and one of the sources, and must pass IsOnItsOwnElement.
            var doomed = new FilteredElementCollector(_document)
                .OwnedByView(view.Id)
                .WhereElementIsNotElementType()
                .Where(e =>
                {
                    var marker = ManagedElementStorage.Read(e);
                    return marker?.Purpose == layer && marker.Source is not null && wanted.Contains(marker.Source)
                        && marker.IsOnItsOwnElement(e.UniqueId);
                })
                .Select(e => e.Id)
                .ToList();
            // Delete is called only when something matched.
            if (doomed.Count > 0)
            {
                _document.Delete(doomed);
            }
        }
    }
}
