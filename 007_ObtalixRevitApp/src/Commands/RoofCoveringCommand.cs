using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.RoofCovering;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// ครอบสันหลังคา (roof ridge covering). One or many roofs are picked, their roof lines are
/// read, the pieces are worked out in <c>Obtalix.Core.RoofCovering</c> and each one is placed
/// with the family chosen for its part. The dialog stays open with a live preview.
/// </summary>
public sealed class RoofCoveringCommand : CommandBase
{
    /// <summary>The dialog that is open, if any — a second click brings it forward instead of opening another.</summary>
    private static Session? _open;

    /// <summary>
    /// Also the label for each queued Revit task and for the messages this command shows.
    /// </summary>
    protected override string CommandName => "Roof Covering";

    protected override Result Run(ExternalCommandData commandData)
    {
        var uiDocument = commandData.Application.ActiveUIDocument;
        var document = uiDocument?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        // Checked before any dialog opens, since without at least one cap family no piece could be
        // placed.
        if (RevitRoofCovering.CapTypes(document).Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มีแฟมิลี่ครอบ (Generic Model แบบ Adaptive 2 จุด) — โหลดชุดครอบสันก่อน แล้วสั่งใหม่", MessageKind.Failed);
            return Result.Cancelled;
        }

        // Only one Roof Covering open at a time, and the live preview is per document — a
        // stale dialog from another file would be writing boxes into this one.
        if (_open is { IsOpen: true })
        {
            if (_open.IsOn(document))
            {
                _open.Activate();
                return Result.Succeeded;
            }
            // A dialog left open on another document is closed, not reused, because its preview
            // and roofs belong to that file.
            _open.Close();
        }

        // uiDocument is not null here because document was read from it and passed the null check.
        _open = new Session(this, commandData.Application, uiDocument!);
        _open.Start();
        return Result.Succeeded;
    }

    /// <summary>One open dialog: the live preview, the default family per piece, the picks.</summary>
    private sealed class Session
    {
        /// <summary>The pieces, one family each.</summary>
        private static readonly CoverPart[] Parts =
        {
            CoverPart.Ridge,
            CoverPart.HipEnd,
            CoverPart.RidgeEnd,
            CoverPart.Junction3,
            CoverPart.Junction4
        };

        private readonly RoofCoveringCommand _command;
        private readonly UIDocument _ui;
        private readonly Document _document;
        private readonly IntPtr _revit;
        private readonly RoofCoveringBar _bar;
        private readonly StructurePreview _preview;
        private readonly Dictionary<string, FamilySymbol> _types;
        private readonly bool _docked;
        private readonly List<ElementId> _roofs = [];
        private bool _picking;

        /// <summary>A change that arrived while Revit was picking — applied once the pick ends.</summary>
        private (string What, Action Work)? _pending;

        public Session(RoofCoveringCommand command, UIApplication application, UIDocument ui)
        {
            _command = command;
            _ui = ui;
            _document = ui.Document;
            _revit = application.MainWindowHandle;

            // Grouped by family name so the dictionary keys stay unique; only the first type of
            // each family is ever used.
            _types = RevitRoofCovering.CapTypes(_document)
                .GroupBy(RevitRoofCovering.Name)      // the family's name, once per family
                .ToDictionary(g => g.Key, g => g.First());

            var kept = Settings.Load();
            var names = _types.Keys.ToList();
            // A family kept from the last session wins over the guess, even if that family is no
            // longer loaded. Chosen() then drops names that are not in _types.
            var chosen = Parts.ToDictionary(p => p,
                p => kept.Families.TryGetValue(p, out var family)
                    ? family
                    : RevitRoofCovering.Guess(p, names));

            _bar = new RoofCoveringBar(names, chosen, kept.Kinds, kept.MaxMm, kept.OffsetMm, _revit);
            _preview = StructurePreview.Start(_document);

            _bar.Pick += () => Request("pick", Pick);
            // Keys go to Revit's main window only while a pick is running; otherwise the button
            // does nothing.
            _bar.FinishPick += () => { if (_picking) RevitPickKeys.Finish(_revit); };
            _bar.CancelPick += () => { if (_picking) RevitPickKeys.Cancel(_revit); };
            // The settings are saved before the refresh is requested, so they are kept even if the
            // refresh waits for a pick to end.
            _bar.Changed += () => { Keep(); Request("settings", () => Show()); };
            _bar.Create += () => Request("create", Create);

            // When the pane cannot take the side panel, the bar keeps it inside itself.
            _docked = ObtalixPane.Put(application, _bar.Side);
            if (!_docked)
            {
                _bar.KeepSideInBar();
            }

            _bar.Closed += () => RevitTask.Current.Run(_command.CommandName, app =>
            {
                // The pane is cleared only if it still shows this bar, because another session may
                // have put its own content there since.
                if (_docked && ObtalixPane.Content == _bar.Side)
                {
                    ObtalixPane.Put(app, null);
                }

                _preview.Stop();
                // The file may already be closed when the bar closes, and then there are no views
                // to refresh.
                if (_document.IsValidObject)
                {
                    _ui.UpdateAllOpenViews();
                }
            });
        }

        /// <summary>True while the bar is up, whether or not it is focused.</summary>
        public bool IsOpen => !_bar.IsClosed;

        /// <summary>True when the open dialog's roofs are in <paramref name="document"/>.</summary>
        public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

        /// <summary>Brings the dialog forward — the second click of the same button.</summary>
        public void Activate() => _bar.Activate();

        /// <summary>Closes the dialog without keeping anything — the other document opens next.</summary>
        public void Close() => _bar.Close();

        public void Start()
        {
            _bar.Show();
            // Roofs selected before the command started become the first picks, but only the
            // elements a covering is offered for.
            _roofs.AddRange(_ui.Selection.GetElementIds()
                .Where(id => _document.GetElement(id) is { } element && RevitRoofCovering.Offered(element)));
            if (_roofs.Count > 0)
            {
                Task("start", () => Show());
            }
        }

        /// <summary>Keeps the side settings for the next session — in a file, not in Revit.</summary>
        private void Keep() =>
            Settings.Save(new Settings(
                _bar.Kinds,
                _bar.MaxMm,
                _bar.OffsetMm,
                Parts.ToDictionary(p => p, p => _bar.Family(p) ?? "")));

        /// <summary>
        /// Work that has to talk to Revit and cannot while it is picking — the pick is
        /// cancelled and the change is made once it has. A change that arrives while there
        /// is nothing to pick is simply done.
        /// </summary>
        private void Request(string what, Action work)
        {
            // Revit cannot run this work while PickObjects is waiting. The pick is cancelled and
            // the work waits in _pending. A second request during the same pick replaces the
            // first.
            if (_picking)
            {
                _pending = (what, work);
                RevitPickKeys.Cancel(_revit);
                return;
            }

            Task(what, work);
        }

        /// <summary>Queues <paramref name="work"/> on Revit's main thread and frees the buttons afterwards.</summary>
        private void Task(string what, Action work)
        {
            _bar.SetBusy(true);
            RevitTask.Current.Run(_command.CommandName, _ =>
            {
                try
                {
                    // The bar may have closed between queueing and running, and then nothing is
                    // done.
                    if (_bar.IsClosed)
                    {
                        return;
                    }

                    // The document was closed while the task waited, so the dialog cannot go on.
                    if (!_document.IsValidObject)
                    {
                        _bar.Close();
                        CommandBase.Say(_command.CommandName, MessageKind.Failed, "ไฟล์ถูกปิดไปแล้ว — สั่งใหม่อีกครั้ง");
                        return;
                    }

                    work();
                }
                catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    Log.Error(ex, "Roof Covering: {What} failed", what);
                    _bar.SetStatus("ทำไม่สำเร็จ: " + ex.Message, true, false);
                }
                finally
                {
                    // A closed bar's buttons are left alone.
                    if (!_bar.IsClosed)
                    {
                        _bar.SetBusy(false);
                    }
                }
            });
        }

        /// <summary>
        /// The roofs are picked in Revit itself — the bar keeps answering Finish / Cancel
        /// while this blocks.
        /// </summary>
        private void Pick()
        {
            _picking = true;
            _bar.SetPicking(true);
            // The buttons are freed during the pick so that Finish and Cancel on the bar still
            // answer while PickObjects blocks.
            _bar.SetBusy(false);
            try
            {
                _bar.SetStatus("เลือกหลังคา: คลิก · Ctrl+คลิก = เพิ่ม · ลากเมาส์คลุม = หลายหลัง · ✓ Finish = จบ", false, true);
                // The current roofs start pre-selected, so a new pick adds to them. Elements
                // deleted since then return null and are dropped.
                var kept = _roofs.Select(id => _document.GetElement(id)).Where(e => e is not null).Select(e => new Reference(e!)).ToList();
                IList<Reference> picked = _ui.Selection.PickObjects(
                    ObjectType.Element, new RoofsOnly(), "Roof Covering — เลือกหลังคา แล้วกด Finish", kept);
                // The picked set replaces the list, so roofs the user unselected are removed.
                _roofs.Clear();
                _roofs.AddRange(picked.Select(r => r.ElementId));
                Show();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancelled pick keeps the previous roofs but still refreshes the preview and
                // status.
                Show();
            }
            finally
            {
                _picking = false;
                _bar.SetPicking(false);
                if (_pending is { } pending)
                {
                    _pending = null;
                    // The pending work is queued rather than run here, so it runs after this
                    // pick's own task has returned.
                    Task(pending.What, pending.Work);
                }
            }
        }

        /// <summary>Only the elements offered for a covering can be picked.</summary>
        private sealed class RoofsOnly : ISelectionFilter
        {
            public bool AllowElement(Element element) => RevitRoofCovering.Offered(element);

            /// <summary>
            /// Only whole elements can be picked, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>The families that were picked, keyed by piece — only those with a valid family.</summary>
        private Dictionary<CoverPart, FamilySymbol> Chosen()
        {
            var chosen = new Dictionary<CoverPart, FamilySymbol>();
            foreach (var part in Parts)
            {
                var family = _bar.Family(part);
                // A type can be deleted while the dialog is open, so stale symbols are left out.
                if (family is not null && _types.TryGetValue(family, out var symbol) && symbol.IsValidObject)
                {
                    chosen[part] = symbol;
                }
            }

            return chosen;
        }

        /// <summary>What would be created from the current picks and options — also counts the lines already covered.</summary>
        private (RoofCoveringPlan Plan, int Lines, int AlreadyCovered) Plan(IReadOnlyDictionary<CoverPart, FamilySymbol> chosen)
        {
            var pieces = new List<CoverPiece>();
            int lines = 0, alreadyCovered = 0;
            var kinds = _bar.Kinds;
            foreach (var id in _roofs)
            {
                // Ids that no longer resolve to a roof are skipped, but they still count in
                // _roofs.Count on the bar.
                if (_document.GetElement(id) is not RoofBase roof)
                {
                    continue;
                }

                var edges = RevitRoofCovering.Read(_document, roof, null);
                // This counts every line of the chosen kinds, including covered ones, while
                // alreadyCovered counts only the covered subset. So "3 lines (1 already covered)"
                // means two are new.
                lines += edges.Count(l => kinds.Contains(l.Kind));
                alreadyCovered += edges.Count(l => kinds.Contains(l.Kind) && l.Covered);
                pieces.AddRange(RoofCoveringPlanner
                    .Plan(edges, kinds, _bar.MaxMm, p => chosen.ContainsKey(p), _bar.OffsetMm).Pieces);
            }

            return (new RoofCoveringPlan(pieces), lines, alreadyCovered);
        }

        /// <summary>The live preview and the numbers on the bar. <paramref name="said"/> leads the status line.</summary>
        private void Show(string? said = null)
        {
            var chosen = Chosen();
            RoofCoveringPlan plan;
            int lines, alreadyCovered;
            // Without a ridge family nothing is planned, and the preview is cleared.
            if (!chosen.ContainsKey(CoverPart.Ridge))
            {
                (plan, lines, alreadyCovered) = (new RoofCoveringPlan([]), 0, 0);
            }
            else
            {
                (plan, lines, alreadyCovered) = Plan(chosen);
            }

            _bar.SetFound(_roofs.Count, plan.Pieces.Count);
            _bar.SetTally(Parts.ToDictionary(p => p, p => (Count: plan.Count(p), Mm: plan.LengthMm(p))));

            // Ridge cap amber · ends green · 3- and 4-way pieces blue. A drawing colour, not the
            // colour of the made piece.
            var boxes = new List<(XYZ[] Corners, ColorWithTransparency Fill, ColorWithTransparency Line)>();
            foreach (var piece in plan.Pieces)
            {
                var (r, g, b) = piece.Part switch
                {
                    CoverPart.Ridge => (242, 163, 58),
                    CoverPart.HipEnd or CoverPart.RidgeEnd => (46, 139, 62),
                    _ => (27, 94, 166)        // the 3- and 4-way pieces
                };
                boxes.Add((
                    RevitRoofCovering.Box(piece),
                    new ColorWithTransparency((uint)r, (uint)g, (uint)b, 90),
                    new ColorWithTransparency((uint)r, (uint)g, (uint)b, 0)));
            }

            _preview.ShowBoxes(boxes);
            _ui.UpdateAllOpenViews();

            var status = _roofs.Count == 0
                ? "ยังไม่ได้เลือกหลังคา"
                : !chosen.ContainsKey(CoverPart.Ridge)
                    ? "เลือกแฟมิลี่ครอบสันก่อน"
                    : lines == 0
                        ? $"{_roofs.Count} หลังคา · ไม่พบสันที่เลือกไว้ (สันบน/ตะเข้/ขอบจั่ว)"
                        : $"{_roofs.Count} หลังคา · สัน {lines} เส้น"
                          + (alreadyCovered > 0 ? $" (มีครอบแล้ว {alreadyCovered} — ข้าม)" : "")
                          + $" · ครอบ {plan.Pieces.Count} ชิ้น · ตัวอย่าง ส้ม = ครอบสัน · เขียว = ปลาย · น้ำเงิน = 3/4 ทาง";
            // A passed message such as a creation result goes first and is highlighted.
            _bar.SetStatus(said is null ? status : said + " · " + status, false, said is not null);
        }

        /// <summary>
        /// One transaction for the whole job: every piece is placed with the family chosen for
        /// its part; pieces the family cannot take are counted as skipped.
        /// </summary>
        private void Create()
        {
            var chosen = Chosen();
            if (!chosen.ContainsKey(CoverPart.Ridge))
            {
                _bar.SetStatus("เลือกแฟมิลี่ครอบสันก่อน", true, false);
                return;
            }

            (RoofCoveringPlan plan, _, _) = Plan(chosen);
            // This happens when there are no roofs, none resolve, or none carry lines of the
            // chosen kinds.
            if (plan.Pieces.Count == 0)
            {
                _bar.SetStatus("ไม่มีครอบให้สร้าง — เลือกหลังคาก่อน", true, false);
                return;
            }

            IReadOnlyList<ElementId> made;
            int undrawn;
            // One transaction is used so that one Ctrl+Z removes the whole set. If Make throws,
            // the transaction is disposed without Commit and rolled back.
            using (var transaction = new Transaction(_document, "Roof Covering"))
            {
                transaction.Start();
                (made, undrawn) = RevitRoofCovering.Make(_document, plan.Pieces, chosen);
                transaction.Commit();
            }

            Log.Information("Roof Covering: {Roofs} roof(s), {Made} piece(s) ({Ridge} ridge · {HipEnd} hip end · {RidgeEnd} ridge end · {J3} 3-way · {J4} 4-way), {Skipped} skipped, max {Max} mm",
                _roofs.Count, made.Count, plan.Count(CoverPart.Ridge), plan.Count(CoverPart.HipEnd),
                plan.Count(CoverPart.RidgeEnd), plan.Count(CoverPart.Junction3), plan.Count(CoverPart.Junction4), undrawn, _bar.MaxMm);

            // The placed pieces now cover these lines, so the next job starts with no roofs
            // picked.
            _roofs.Clear();   // a second job picks its roofs again

            Show($"สร้างครอบแล้ว {made.Count} ชิ้น"
                 + (undrawn > 0 ? $" · ข้าม {undrawn} (แฟมิลี่ไม่ใช่ Adaptive 2 จุด)" : "")
                 + " · Ctrl+Z ย้อนได้ทั้งชุด");
        }
    }

    /// <summary>The options the side shows: which lines, how long a piece may be, where it sits — the families that were picked, by piece.</summary>
    private sealed record Settings(ISet<RoofLineKind> Kinds, double MaxMm, double OffsetMm,
        IReadOnlyDictionary<CoverPart, string> Families)
    {
        /// <summary>
        /// The file is per user and lives outside any Revit file, so the settings follow the user
        /// across projects.
        /// </summary>
        private static string File => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "roofcovering.txt");

        /// <summary>The kept settings, or the defaults: the first two line kinds, 330 mm pieces, no offset.</summary>
        public static Settings Load()
        {
            // These defaults hold for any key that is missing or unreadable in the file.
            var kinds = new HashSet<RoofLineKind> { RoofLineKind.Ridge, RoofLineKind.Hip };
            double max = 330d, offset = 0d;
            var families = new Dictionary<CoverPart, string>();
            try
            {
                if (!System.IO.File.Exists(File))
                {
                    return new Settings(kinds, max, offset, families);
                }

                foreach (var line in System.IO.File.ReadAllLines(File))
                {
                    // The line is split at the first '=', so a family name may itself contain '='.
                    // Lines without '=' are ignored.
                    var cut = line.IndexOf('=');
                    if (cut < 0)
                    {
                        continue;
                    }

                    var key = line[..cut];
                    var value = line[(cut + 1)..];
                    switch (key)
                    {
                        case "kinds":
                            // Unknown kind names are dropped, and "kinds=" with nothing after it
                            // gives an empty set.
                            kinds = value.Split(',').Select(s => Enum.TryParse<RoofLineKind>(s, out var k) ? k : (RoofLineKind?)null)
                                         .OfType<RoofLineKind>().ToHashSet();
                            break;
                        // The invariant culture matches Save, so "330.5" reads the same in any
                        // locale. A bad number keeps the default.
                        case "max" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var m):
                            max = m;
                            break;
                        case "offset" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f):
                            offset = f;
                            break;
                        default:
                            // Any other key is read as a piece name, and keys that are not a
                            // CoverPart are ignored.
                            if (Enum.TryParse<CoverPart>(key, out var part))
                            {
                                families[part] = value;
                            }
                            break;
                    }
                }
            }
            catch (IOException)
            {
                // no readable settings — the defaults
            }

            return new Settings(kinds, max, offset, families);
        }

        public static void Save(Settings settings)
        {
            var lines = new List<string>
            {
                "kinds=" + string.Join(",", settings.Kinds),
                "max=" + settings.MaxMm.ToString(CultureInfo.InvariantCulture),
                "offset=" + settings.OffsetMm.ToString(CultureInfo.InvariantCulture)
            };
            // A part with no family is written as "Part=". On loading it comes back as an empty
            // name, not as a guess.
            lines.AddRange(settings.Families.Select(f => $"{f.Key}={f.Value}"));

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.WriteAllLines(File, lines);
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "Roof Covering: could not keep the settings");
            }
        }
    }
}
