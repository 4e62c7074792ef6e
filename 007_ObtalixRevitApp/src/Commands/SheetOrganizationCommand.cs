using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Sheets;
using Obtalix.Revit.App.Commands;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Decides what a print set is, and in what order.
///
/// What this writes is a <b>Print Set</b>: the chosen sheets and their order,
/// which is what the print reads. Renumbering the sheets is optional and is
/// done in the same undo step as saving the set.
/// </summary>
public sealed class SheetOrganizationCommand : CommandBase
{
    /// <summary>The one Organizer there is: reopening it activates what is open —
    /// under another project, the old window is closed and a new one opened on
    /// the active file.</summary>
    private static Session? _open;

    protected override string CommandName => "Sheet Organization";

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? ui = commandData.Application.ActiveUIDocument;
        Document? document = ui?.Document;
        // Family documents have no print sets, so only a project file can be organized.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Failed;
        }
        if (RevitPrintSets.Sheets(document).Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มี Sheet", MessageKind.Info);
            return Result.Failed;
        }

        // A window that is still open is reused only for the same file; one left open on another
        // file is closed before a fresh session replaces it, so there is never more than one
        // Organizer.
        if (_open is { IsOpen: true } open)
        {
            if (open.IsOn(document)) { open.Activate(); return Result.Succeeded; }
            open.Close();
        }
        // The null-forgiving operator holds because a null UIDocument gives a null document, which
        // returned above.
        _open = new Session(CommandName, commandData.Application, ui!);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>One open window on one file: everything it shows was read off that
    /// file, and every button acts on that same file.</summary>
    private sealed class Session
    {
        private readonly string _name;
        private readonly UIApplication _application;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly SheetOrganizationWindow _window;

        /// <summary>The sheets' thumbnails being made — one at a time, the way
        /// thumbnails are: each picture is the whole sheet rendered, and
        /// Organizer has to be there to receive it when it lands.</summary>
        private Queue<string> _toMake = new Queue<string>();

        /// <summary>How many were made this run — what the status line says when
        /// the last one lands.</summary>
        private int _made;

        /// <summary>True once the window has closed: a picture still to come is
        /// dropped rather than received by something nobody is looking at.</summary>
        private bool _closed;

        public Session(string name, UIApplication application, UIDocument ui)
        {
            _name = name;
            _application = application;
            _ui = ui;
            _document = ui.Document;
            _window = new SheetOrganizationWindow(application.MainWindowHandle);
            _window.SetPicked += set => RevitTask.Current.Run(_name, _ => Load(set));
            _window.NewSetNamed += set => RevitTask.Current.Run(_name, _ => NewSet(set));
            _window.Renamed += (old, set) => RevitTask.Current.Run(_name, _ => Rename(old, set));
            _window.DeleteSet += set => RevitTask.Current.Run(_name, _ => Delete(set));
            _window.OpenSheet += id => RevitTask.Current.Run(_name, _ => Open(id));
            _window.Save += (set, ids, renumber, print) =>
                RevitTask.Current.Run(_name, _ => Save(set, ids, renumber, print));
            // Clearing the queue on close stops the chain in MakeNext, and the flag makes any
            // render already posted do nothing.
            _window.Closed += () => { _closed = true; _toMake.Clear(); };
        }

        public bool IsOpen => !_closed;

        /// <summary>
        /// A document closed since the window opened is no longer valid, and Equals on it is never
        /// reached; such a window is then treated as on another file.
        /// </summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        public void Activate() => _window.Activate();

        public void Close() => _window.Close();

        public void Start()
        {
            var sets = RevitPrintSets.Names(_document);
            Load(RevitPrintSets.Current(_document) ?? sets.FirstOrDefault());
            _window.Show();

            // The thumbnails afterwards, one at a time on the document thread:
            // a page that did not change is not redone, so the board fills in
            // behind the window rather than holding it closed.
            var toMake = new List<string>();
            // A sheet with a kept picture shows it at once; only sheets without one join the
            // queue.
            foreach (SoSheet sheet in RevitPrintSets.Sheets(_document))
            {
                string? kept = RevitPrintSets.Kept(_document, sheet.Id);
                if (kept is not null) _window.SetThumbnail(sheet.Id, kept);
                else toMake.Add(sheet.Id);
            }
            _toMake = new Queue<string>(toMake);
            MakeNext();
        }

        /// <summary>
        /// Each call posts exactly one render, and that render calls MakeNext again when it ends,
        /// so thumbnails are made one after another and never in parallel.
        /// </summary>
        private void MakeNext()
        {
            if (_closed || !_document.IsValidObject) return;
            if (_toMake.Count == 0)
            {
                if (_made > 0) _window.SetStatus($"สร้างภาพย่อใหม่ {_made} แผ่นแล้ว — ลากภาพย่อเพื่อเรียง · ดับเบิลคลิก = เปิดชีต");
                return;
            }

            string id = _toMake.Dequeue();
            // The count adds one back because the sheet just dequeued is still being made; with
            // three queued this reads 3 before the first render.
            _window.SetStatus($"กำลังสร้างภาพย่อ… เหลือ {_toMake.Count + 1} แผ่น (แผ่นที่ไม่เปลี่ยนใช้ภาพเดิม)");
            RevitTask.Current.Run(_name, _ =>
            {
                try
                {
                    // Checked again inside the task because the window may close or the file go
                    // away between posting and running.
                    if (!_closed && _document.IsValidObject)
                    {
                        string? path = RevitPrintSets.Make(_document, id);
                        if (path is not null) { _window.SetThumbnail(id, path); _made++; }
                    }
                }
                catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException or IOException or UnauthorizedAccessException)
                {
                    Log.Warning(error, "Sheet Organization thumbnail {Sheet}", id);
                }
                // Called after the catch so that one failed render does not stop the rest of the
                // queue; other exceptions end the chain.
                MakeNext();
            });
        }

        /// <summary>Show the sets and the board under <paramref name="set"/>, read
        /// off the file now — after a save, a rename, a new set, or going to another
        /// one.</summary>
        private void Load(string? set)
        {
            // Load also runs from window events, so it must not touch a closed window or an
            // invalid file.
            if (_closed || !_document.IsValidObject) return;
            _window.SetSets(RevitPrintSets.Names(_document), set);
            _window.Load(new SheetBoard(RevitPrintSets.Sheets(_document),
                                        set is null ? null : RevitPrintSets.Order(_document, set)));
        }

        /// <summary>A new set: every sheet in the file in the order the sheets
        /// themselves carry.</summary>
        private void NewSet(string set)
        {
            if (!_document.IsValidObject) return;
            // A null order makes the board take every sheet in the order the sheets themselves
            // carry.
            var board = new SheetBoard(RevitPrintSets.Sheets(_document), null);
            if (!Transact("Print Set ใหม่", () => RevitPrintSets.Save(
                              _document, set, board.Included.Select(s => s.Id).ToList())))
                return;
            Load(set);
            _window.SetStatus($"สร้าง Print Set \"{set}\" แล้ว — ทุกแผ่นตามเลขชีต · ลากเรียงแล้วกด บันทึก Set");
        }

        private void Rename(string old, string set)
        {
            if (!Transact("เปลี่ยนชื่อ Print Set", () => RevitPrintSets.Rename(_document, old, set))) return;
            _window.SetSets(RevitPrintSets.Names(_document), set);
            _window.SetStatus($"เปลี่ยนชื่อเป็น \"{set}\" แล้ว");
        }

        private void Delete(string set)
        {
            string? choice = MessageWindow.Choose(
                _application.MainWindowHandle, MessageKind.Question, "Sheet Organization",
                $"ลบ Print Set \"{set}\" ?",
                "ลบเฉพาะชุดรายการพิมพ์ — ชีตในไฟล์ไม่ถูกลบ",
                null, null, new[] { "ไม่ลบ", "ลบ Print Set" });
            // Only the exact delete button proceeds; closing the dialog or choosing the other
            // button leaves the set.
            if (choice != "ลบ Print Set") return;
            if (!Transact("ลบ Print Set", () => RevitPrintSets.Delete(_document, set))) return;
            // After deleting, the view falls back to the current set, else the first name, else
            // null for no set.
            Load(RevitPrintSets.Current(_document) ?? RevitPrintSets.Names(_document).FirstOrDefault());
            _window.SetStatus($"ลบ Print Set \"{set}\" แล้ว");
        }

        /// <summary>Double-click a sheet: take it to the editor.</summary>
        private void Open(string id)
        {
            if (!_document.IsValidObject) return;
            if (_document.GetElement(id) is ViewSheet sheet) _ui.ActiveView = sheet;
        }

        private void Save(string set, IReadOnlyList<string> ids, bool renumber, bool print)
        {
            if (!_document.IsValidObject) { _window.SetStatus("ไฟล์ถูกปิดไปแล้ว", error: true); return; }
            string? problem = null;
            int numbered = 0;
            // One undo step whatever happens: the set and the renumbering are
            // one decision, and Ctrl+Z takes the renumbering back along with
            // the order.
            using (var group = new TransactionGroup(_document, "OBTALIX: จัดลำดับชีต"))
            {
                group.Start();
                // A refused save rolls back the group; Transact has already put the reason in the
                // status line.
                if (!Transact("บันทึก Print Set", () => RevitPrintSets.Save(_document, set, ids)))
                { group.RollBack(); return; }
                if (renumber)
                {
                    var board = new SheetBoard(RevitPrintSets.Sheets(_document), ids);
                    try
                    {
                        RevitSheetNumbering.Made made = RevitSheetNumbering.Apply(
                            _document, board.Renumber(), new Dictionary<string, string>(),
                            SheetOrderStorage.Read(_document).Locked);
                        problem = made.Problem;
                        numbered = made.Numbers;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException error)
                    {
                        problem = "เปลี่ยนเลขแผ่นไม่ได้: " + error.Message;
                    }
                }
                // Any renumbering problem rolls back the set save too, so the file never keeps a
                // new order with partial numbering.
                if (problem is not null) { group.RollBack(); Log.Warning("Sheet Organization: set {Set} not saved — {Problem}", set, problem); _window.SetStatus(problem, error: true); return; }
                // Assimilate merges the inner transactions into one undo entry under the group's
                // name.
                group.Assimilate();
            }

            Log.Information("Sheet Organization: set {Set}, {Count} sheet(s), renumbered {Numbers}, print {Print}",
                            set, ids.Count, numbered, print);
            Load(set);
            _window.SetStatus($"บันทึก Print Set \"{set}\" แล้ว {ids.Count} แผ่น"
                              + (renumber ? $" · เรียงเลขใหม่ {numbered} แผ่น" : "") + " · Ctrl+Z ย้อนได้");
            // The print opens Revit's own print window: the device, the media,
            // the orientation and the scale are still that window's.
            if (print) _application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Print));
        }

        /// <summary>Run a transaction on the document thread; tell in the window
        /// what Revit refused instead (never throw at the command).</summary>
        private bool Transact(string what, System.Action act)
        {
            // Only Revit's own errors and InvalidOperationException become a status message;
            // anything else propagates.
            try
            {
                using var transaction = new Transaction(_document, "OBTALIX: " + what);
                transaction.Start();
                act();
                transaction.Commit();
                return true;
            }
            catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException
                                               or InvalidOperationException)
            {
                Log.Warning(error, "Sheet Organization {What}", what);
                _window.SetStatus(what + " ไม่ได้: " + error.Message, error: true);
                return false;
            }
        }
    }
}
