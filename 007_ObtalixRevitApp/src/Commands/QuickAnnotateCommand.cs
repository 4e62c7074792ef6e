using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Obtalix.Core.Annotate;
using Obtalix.Core.Changes;
using Obtalix.Core.Dimensions;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using RevitResult = Autodesk.Revit.UI.Result;

namespace Obtalix.Revit.App.Commands;

// One small window that stays open while the modeler works in the drawing: click rooms, drag a box or take the whole view
// to tag rooms and add dimensions. It remembers what was ticked last time.
[Transaction(TransactionMode.Manual)]
public sealed class QuickAnnotateCommand : CommandBase
{
    // The one open bar: opening it again on the same file brings it forward; opening it on another file closes the old one.
    private static Session? _open;

    protected override string CommandName => "Quick Annotate";

    protected override RevitResult Run(ExternalCommandData commandData)
    {
        UIDocument? view = commandData.Application.ActiveUIDocument;
        Document? document = view?.Document;
        // Family documents are rejected along with no document at all.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return RevitResult.Failed;
        }

        // Already open on this file → bring it forward instead of opening a second one beside it.
        Session? open = _open;
        if (open is not null && open.IsOpen)
        {
            if (open.IsOn(document))
            {
                open.Activate();
                return RevitResult.Succeeded;
            }
            // Only one bar is kept. Opening on another file closes the old bar, which would
            // otherwise keep acting on its own document.
            open.Close(); // a different file's still open behind it
        }

        // view cannot be null here, because a non-null document could only have come from it.
        _open = new Session(this, commandData.Application, view!);
        _open.Start();
        return RevitResult.Succeeded;
    }

    // One open window and the document it works on.
    private sealed class Session
    {
        private readonly QuickAnnotateCommand _command;
        private readonly UIApplication _application;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly nint _revit;
        private readonly QuickAnnotateBar _bar;
        private bool _picking;

        public Session(QuickAnnotateCommand command, UIApplication application, UIDocument ui)
        {
            _command = command;
            _application = application;
            _ui = ui;
            _document = ui.Document;
            _revit = application.MainWindowHandle;

            // Remember what was chosen so reopening doesn't ask the same question again.
            Kept kept = Kept.Load();
            _bar = new QuickAnnotateBar(kept.Mode, kept.Chosen, _revit);
            // The choices are saved on every change, not on close, so they are kept even if Revit
            // exits with the bar still open.
            _bar.Changed += () => Kept.Save(new Kept(_bar.Mode, [.. _bar.Chosen]));

            _bar.Go += () => Task("go", Go);
            // RevitPickKeys.Cancel goes to the Revit main window handle kept in _revit, because
            // the pick is running in Revit, not in this bar.
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); }; // Finish ends the current pick the same way Esc does
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); }; // Esc always means "stop asking", never anything else
            // The tag settings open in their own window; a pick still running is cancelled first.
            _bar.Settings += () =>
            {
                // A running pick is cancelled before settings open, so Revit's thread is free to
                // run the queued settings task.
                if (_picking) RevitPickKeys.Cancel(_revit);
                RevitTask.Current.Run(_command.CommandName, _ => TagSettingCommand.Open(_revit, _document));
            };
        }

        public bool IsOpen => !_bar.IsClosed;

        /// <summary>
        /// IsValidObject is checked first, so a document that has closed never counts as a match
        /// and is not compared.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _bar.Activate();

        public void Close() => _bar.Close();

        public void Start() => _bar.Show();

        // Every button above runs through here, on Revit's own thread, and leaves the bar free to work once it's done.
        private void Task(string what, Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // A click queued on Revit's thread can run after the bar has closed. Doing
                    // nothing here keeps work off a window that is gone.
                    if (_bar.IsClosed) return; // closed while this click was still waiting its turn on Revit's thread

                    // The file may have closed while this was waiting.
                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        Say(_command.CommandName, MessageKind.Info, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }
                    work();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; } // Revit's own "you canceled", not a failure
                catch (Exception exception)
                {
                    Serilog.Log.Error(exception, "Quick Annotate: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + exception.Message, true);
                }
                finally
                {
                    // This runs on every exit, including a rethrown cancel and an early return, so
                    // the picking flag and the bar's busy state never stay set after a task ends.
                    _picking = false;
                    if (!_bar.IsClosed) { _bar.SetPicking(false); _bar.SetBusy(false); }
                }
            });
        }

        private void Go()
        {
            if (_ui.ActiveView is not ViewPlan view || view.IsTemplate) { _bar.SetStatus("เปิดแปลนก่อน — Quick Annotate ใส่ในแปลนพื้น/ฝ้า", true); return; }

            // The numbers and the types come from the tag settings, filled in with the types this file has.
            TagSettings settings = TagSettingStorage.Read(_document)
                .Fill(RevitQuickAnnotate.Types(_document));

            switch (_bar.Mode)
            {
                case QuickMode.Room:
                    PickRooms(view, settings);
                    break;
                case QuickMode.Box:
                    // _picking is set so that Finish, Esc and Settings know a pick is running and
                    // send the cancel keys to Revit's window.
                    _picking = true; _bar.SetPicking(true);
                    _bar.SetStatus("ลากกรอบครอบส่วนอาคารในวิว…", false);
                    Autodesk.Revit.UI.Selection.PickedBox box;
                    // Enclosing style means the box must wholly contain an element to select it.
                    // Esc clears the status and places nothing.
                    try { box = _ui.Selection.PickBox(Autodesk.Revit.UI.Selection.PickBoxStyle.Enclosing, "Quick Annotate: ลากกรอบครอบส่วนอาคาร"); }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { _bar.SetStatus("", false); return; }
                    finally { _picking = false; _bar.SetPicking(false); }
                    Put(view, settings, RevitQuickAnnotate.Rooms(view, box.Min, box.Max), (box.Min, box.Max), "ในกรอบ");
                    break;
                default:
                    Put(view, settings, RevitQuickAnnotate.Rooms(view), null, "ทั้งวิว");
                    break;
            }
        }

        // Click rooms one at a time: each click is annotated and reported, and Esc or Finish ends it.
        private void PickRooms(ViewPlan view, TagSettings settings)
        {
            _picking = true; _bar.SetPicking(true);
            int rooms = 0, tags = 0, dims = 0;
            while (true)
            {
                _bar.SetStatus(rooms == 0
                    ? "คลิกในห้องที่จะใส่ · Esc หรือ Finish = จบ"
                    : $"ใส่แล้ว {rooms} ห้อง · {tags} Tag · {dims} เส้นระยะ — คลิกห้องถัดไป · Esc = จบ",
                    false);
                XYZ point;
                // The InvalidOperationException case below is for views where PickPoint cannot be
                // used. The loop ends there with a hint to use another mode.
                try { point = _ui.Selection.PickPoint(Autodesk.Revit.UI.Selection.ObjectSnapTypes.None, "Quick Annotate: คลิกในห้อง · Esc = จบ"); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    _bar.SetStatus("วิวนี้คลิกจุดไม่ได้ (ไม่มี Work Plane) — ใช้ ลากครอบ หรือ ทั้งวิว", true);
                    break;
                }

                Room? room = RevitQuickAnnotate.RoomAt(view, point);
                // A click outside any room only warns, and the loop keeps asking for the next
                // point.
                if (room is null) { _bar.SetStatus("ตรงนั้นไม่มีห้อง (Room) — คลิกในห้องที่วาง Room แล้ว", true); continue; }

                // Each clicked room goes through its own TransactionGroup, so Ctrl+Z removes rooms
                // one at a time, as the final status says.
                Done one = Annotate(view, settings, [room], null);
                rooms++; tags += one.Tags; dims += one.Dimensions;
            }
            _picking = false; _bar.SetPicking(false);
            if (rooms > 0) _bar.SetStatus($"ใส่แล้ว {rooms} ห้อง · {tags} Tag · {dims} เส้นระยะ · Ctrl+Z ย้อนได้ทีละห้อง", false);
            else _bar.SetStatus("", false);
        }

        private void Put(ViewPlan view, TagSettings settings, IReadOnlyList<Room> rooms, (XYZ Min, XYZ Max)? box, string where)
        {
            // With dimensions ticked, a place without rooms can still get them.
            if (rooms.Count == 0 && !_bar.Chosen.Contains(QuickItem.DimOutside))
            {
                _bar.SetStatus($"ไม่พบห้อง (Room) {where} — วาง Room ก่อน หรือเลือกโหมดอื่น", true);
                return;
            }
            Done done = Annotate(view, settings, rooms, box);
            // The status is flagged for attention only when something failed and nothing at all
            // was placed. Partial success reads as normal.
            _bar.SetStatus(Words(done, where), done.Problems.Count > 0 && done.Tags + done.Dimensions == 0);
        }

        // The tags go in one Transaction and the outside dimensions in their own, all inside one TransactionGroup
        // that is assimilated, so one Ctrl+Z undoes the lot.
        private Done Annotate(ViewPlan view, TagSettings settings, IReadOnlyList<Room> rooms, (XYZ Min, XYZ Max)? box)
        {
            IReadOnlyCollection<QuickItem> chosen = _bar.Chosen;
            HashSet<AnnotateKind> kinds = [];
            // The bar's Tag items (Ui QuickItem) name one AnnotateKind each.
            if (chosen.Contains(QuickItem.TagRoom)) kinds.Add(AnnotateKind.Room);
            if (chosen.Contains(QuickItem.TagWall)) kinds.Add(AnnotateKind.Wall);
            if (chosen.Contains(QuickItem.TagDoor)) kinds.Add(AnnotateKind.Door);
            if (chosen.Contains(QuickItem.TagWindow)) kinds.Add(AnnotateKind.Window);
            if (chosen.Contains(QuickItem.TagFloor)) kinds.Add(AnnotateKind.Floor);
            // Outside dimensions are never added in click mode, even when ticked. Each click
            // places only the tags for that room, so Dim has an effect only in Box and whole-view
            // modes.
            bool dimensions = chosen.Contains(QuickItem.DimOutside) && _bar.Mode != QuickMode.Room;

            using TransactionGroup group = new(_document, "OBTALIX: Quick Annotate");
            group.Start();
            RevitQuickAnnotate.Done done;
            using (Transaction transaction = new(_document, "OBTALIX: Quick Annotate"))
            {
                transaction.Start();
                done = RevitQuickAnnotate.Annotate(_document, view, rooms, settings, kinds,
                    // then: inside dimensions, spot levels, numbering (the bar offers no numbering item).
                    chosen.Contains(QuickItem.DimInside), chosen.Contains(QuickItem.Spot), false);
                transaction.Commit();
            }

            (int Dimensions, IReadOnlyList<string> Problems) about = dimensions
                ? Outside(view, box)
                : (0, Array.Empty<string>());

            // Assimilate merges the tag Transaction and the change set applied by Outside into one
            // undo step. Outside has to run after the tag Transaction commits and before this
            // call, or its changes would fall outside the group.
            group.Assimilate();
            Serilog.Log.Information(
                "Quick Annotate: {Rooms} room(s), {Tags} tag(s) ({Skipped} had one), {Dims} inside ({Kept} kept), {Spots} spot(s), {Outer} outside, problems {Problems}",
                done.Rooms, done.Tags, done.Skipped, done.Dimensions, done.DimensionsKept, done.Spots, about.Dimensions, string.Join(" | ", done.Problems.Concat(about.Problems)));
            int dims = done.Dimensions + about.Dimensions;
            return new Done(done.Rooms, done.Tags, done.Skipped, dims, done.DimensionsKept, done.Spots, done.NoType, [.. done.Problems, .. about.Problems]);
        }

        // Adds the outside dimensions to the view from its exterior walls; a dragged box keeps only the walls inside it.
        // Returns (figures made, problems to report).
        private (int Dimensions, IReadOnlyList<string> Problems) Outside(ViewPlan view, (XYZ Min, XYZ Max)? box)
        {
            RevitDimensionReader reader = new(_document);
            string id = GlobalIds.Of(_document, view);
            DimensionView? check = reader.Views().FirstOrDefault(v => v.GlobalId == id);
            if (check is null) return (0, ["วิวนี้ใส่เส้นระยะภายนอกไม่ได้"]);

            List<GridDimensionViewContents> contents = [.. reader.Contents([check])];
            if (box is { } b)
            {
                Point2 min = RevitQuickAnnotate.InView(view, b.Min), max = RevitQuickAnnotate.InView(view, b.Max);
                // Min and Max are sorted here because the drag can go in any direction. The 1e-6
                // slack keeps walls that lie exactly on the box edge.
                bool inside(Point2 p) => p.X >= Math.Min(min.X, max.X) - 1e-6
                                      && p.X <= Math.Max(min.X, max.X) + 1e-6
                                      && p.Y >= Math.Min(min.Y, max.Y) - 1e-6
                                      && p.Y <= Math.Max(min.Y, max.Y) + 1e-6;
                // A wall is kept only when both ends of its face are inside the box. A wall that
                // crosses the box edge gets no outside dimension.
                contents = [.. contents.Select(c => c with { Walls = [.. c.Walls.Where(w => inside(w.FaceStart) && inside(w.FaceEnd))] })];
            }

            // All four sides of the outside faces.
            DimensionSettings settings = new(5, 5, new HashSet<DimensionSide> { DimensionSide.Top, DimensionSide.Bottom, DimensionSide.Left, DimensionSide.Right }, true, true);
            GridDimensionBatch batch = GridDimensionBatch.Plan(contents, settings, DimensionTypeChoice.Standard.GlobalId, KhElementIds.New);
            // With nothing to dimension, no change set is applied, so the group holds only the tag
            // Transaction.
            if (batch.Operations.Count == 0) return (0, []);

            ChangeSetResult result = CommandBase.ApplyChangeSetWithProgress(_application, _document, batch.ToChangeSet());
            return (batch.Created, [.. ChangeSetReport.FailureLines(result)]);
        }

        private static string Words(Done done, string where)
        {
            string said = $"{where}: {done.Rooms} ห้อง · {done.Tags} Tag · {done.Dimensions} เส้นระยะ";
            if (done.Spots > 0) said += $" · {done.Spots} ระดับพื้น";
            // Tags skipped and dimensions kept are both counted as already there.
            if (done.Skipped + done.Kept > 0) said += $" · ข้าม {done.Skipped + done.Kept} (มีแล้ว)";
            if (done.NoType.Count > 0) said += " · ไม่มี Tag ในไฟล์: " + string.Join(", ", done.NoType.Select(TagSettings.Name)) + " (⚙)";
            // Only the first problem is shown in full; the rest are counted here and written to
            // the log in Annotate.
            if (done.Problems.Count > 0) said += $" · ไม่สำเร็จ {done.Problems.Count}: {done.Problems[0]}";
            return said + " · Ctrl+Z ย้อนได้";
        }

        // What one placement added, and what couldn't be done.
        private sealed record Done(
            int Rooms, int Tags, int Skipped, int Dimensions, int Kept, int Spots,
            IReadOnlyList<AnnotateKind> NoType, IReadOnlyList<string> Problems);
    }

    // What's ticked, kept per machine so the next bar starts the same way.
    private sealed record Kept(QuickMode Mode, IReadOnlyList<QuickItem> Chosen)
    {
        private static readonly QuickItem[] Starting = [QuickItem.TagRoom, QuickItem.DimInside, QuickItem.DimOutside];

        private static string File => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "quickannotate.txt");

        public static Kept Load()
        {
            try
            {
                if (System.IO.File.Exists(File))
                {
                    string[] lines = System.IO.File.ReadAllLines(File);
                    QuickMode mode = lines.Length > 0 && Enum.TryParse(lines[0], out QuickMode stored) ? stored : QuickMode.Room;
                    // Lines that don't parse as a QuickItem are dropped rather than failing the
                    // load. The first line is always read as the mode.
                    List<QuickItem> chosen = [.. lines.Skip(1).Select(l => Enum.TryParse(l, out QuickItem c) ? (QuickItem?)c : null).OfType<QuickItem>()];

                    // A file with only the mode line falls back to the starting three; otherwise what was saved is used, even if nothing.
                    IReadOnlyList<QuickItem> back = lines.Length > 1 ? chosen : Starting;
                    return new Kept(mode, back);
                }
            }
            catch (System.IO.IOException) { }
            // A missing file or an IOException gives click mode with the three starting items.
            return new Kept(QuickMode.Room, Starting);
        }

        public static void Save(Kept kept)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
                // The format is the mode on the first line and one ticked item per line after it,
                // which is the order Load reads.
                System.IO.File.WriteAllLines(File, new List<string> { kept.Mode.ToString() }.Concat(kept.Chosen.Select(c => c.ToString())).ToArray());
            }
            catch (System.IO.IOException)
            {
                // Not being able to save what you ticked is not worth stopping the command.
            }
        }
    }
}
