/*
 * Turns the bill of quantities into reports. One is an Excel sheet built row by row from an
 * outline of headings, and the other is a PDF report written either as a draft or as a numbered
 * revision kept in a store. Outline puts rolled-up parent WBS rows ahead of headings. ExportExcel
 * flattens headings, level groups, assemblies, lines and cut parts into one table, then drops
 * hidden columns. IssueRevision stores a snapshot first, renders the PDF from that stored
 * snapshot, and records the PDF path only when writing succeeded. FillRevisions then rebuilds the
 * list of issued revisions with open and reprint buttons. NodeScope holds the references its event
 * handlers need.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

public static partial class BoqWindow
{
    private sealed partial class Session
    {
        /// <summary>
        /// The sheet's outline in schedule order: before each heading, the WBS codes above it that
        /// have not been printed yet (their money rolled up from every heading under them), then
        /// the heading itself. An item carries either Parent or Heading, never both.
        /// </summary>
        static IEnumerable<BoqOutlineItem> Outline(ModelBoq boq, IReadOnlyList<WbsCode> wbs)
        {
            // Rollup rows are indexed by WBS code so ancestors can be looked up by code;
            // ToDictionary throws if two rollup rows share a code.
            var rows = BoqReport.Rollup(boq, wbs, int.MaxValue).ToDictionary(r => r.Wbs, StringComparer.Ordinal);
            // Shared across all headings, so an ancestor common to several headings is emitted
            // once, just before the first heading under it.
            var printed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var heading in boq.Headings)
            {
                var above = new List<string>();
                // Climbs from the heading's parent until Parent returns null; the heading's own
                // code is not included, and an empty code has no ancestors at all.
                for (var c = heading.Wbs.Length == 0 ? null : Wbs.Parent(heading.Wbs); c is not null; c = Wbs.Parent(c))
                    above.Add(c);
                // The climb collects nearest-first; reversing puts the outermost ancestor first so
                // the outline reads top-down.
                above.Reverse();
                foreach (var code in above)
                    if (printed.Add(code) && rows.TryGetValue(code, out var row))
                        yield return new BoqOutlineItem(row, null!);
                yield return new BoqOutlineItem(null!, heading);
            }
        }

        internal void ExportExcel()
        {
            var file = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"{host.ModelName} BOQ {DateTime.Now:yyyy-MM-dd}.xlsx",
                Title = "ส่งออก BOQ เป็น Excel",
            };
            // Cancelling the dialog leaves without building or writing anything.
            if (file.ShowDialog(glass.Window) != true) return;

            var hidden = HiddenColumns();
            // Each column carries its header, its width, and the BoqColumn that can hide it; a
            // null column kind means the column is always exported.
            var columns = new[]
            {
                ("WBS"            , 12.0, (BoqColumn?)null),
                ("Assembly Code"    , 14.0, (BoqColumn?)null),
                ("ลำดับ"         ,  7.0, (BoqColumn?)null),
                ("รายการ"           , 46.0, (BoqColumn?)null),
                ("หมายเหตุ"       , 30.0, (BoqColumn?)null),
                ("จำนวน"          , 12.0, BoqColumn.Qty),
                ("หน่วย"         , 10.0, BoqColumn.Unit),
                ("วัสดุ/หน่วย"    , 12.0, BoqColumn.Mat),
                ("แรง/หน่วย"  , 12.0, BoqColumn.Lab),
                ("เผื่อ %"         ,  8.0, (BoqColumn?)null),
                ("วัสดุรวม"       , 14.0, BoqColumn.MatTotal),
                ("แรงรวม"     , 14.0, BoqColumn.LabTotal),
                ("รวมเป็นเงิน"  , 14.0, BoqColumn.Total),
                ("รหัสสินค้า", 20.0, (BoqColumn?)null),
            };
            // Keeps the indices of visible columns; for example, hiding Mat and Lab drops indices
            // 7 and 8, leaving 12 of the 14 columns.
            var keep = columns.Select((c, i) => (c, i))
                              .Where(x => x.c.Item3 is not { } col || !hidden.Contains(col))
                              .Select(x => x.i).ToArray();

            // The first row is the header row, filtered through the same kept indices as every
            // data row.
            var table = new List<IReadOnlyList<object?>>
            {
                keep.Select(k => (object?)columns[k].Item1).ToArray(),
            };
            // Every row is written in full column order with exactly 14 slots and is then
            // projected through keep, so a shorter array would throw on a dropped index.
            void add(object?[] row) => table.Add(keep.Select(k => row[k]).ToArray());
            // Numbers only product lines and manual lines, running on across headings; heading,
            // level, assembly and part rows leave the sequence cell empty.
            int seq = 0;

            foreach (var item in Outline(boq, library.Wbs()))
            {
                if (item.Parent is { } ph)
                    add(new object?[]
                    {
                        ph.Wbs, null, null, ph.Name, null, null, null, null, null, null,
                        ph.Money.Mat, ph.Money.Lab, ph.Money.Total, null,
                    });
                else
                {
                    var h = item.Heading;
                    add(new object?[]
                    {
                        h.Wbs, null, null, h.Name, null, null, null, null, null, null,
                        h.Money.Mat, h.Money.Lab, h.Money.Total, null,
                    });
                    // Levels are ordered by the smallest LevelOrder in each group, so a level
                    // sorts by its earliest assembly.
                    IEnumerable<IGrouping<string, BoqAssembly>> byLevel =
                        h.Assemblies.GroupBy(x => x.Level)
                                     .OrderBy(g => g.Min(x => x.LevelOrder));
                    foreach (var group in byLevel)
                    foreach (var asm in group)
                    {
                        // A level subtotal row goes before the first assembly of each named level;
                        // assemblies with an empty level get no such row.
                        if (group.Key.Length > 0 && asm == group.First())
                            add(new object?[]
                            {
                                h.Wbs, null, null, "ชั้น " + group.Key, null, null, null, null, null, null,
                                group.Sum(x => x.Money.Mat), group.Sum(x => x.Money.Lab), group.Sum(x => x.Money.Total), null,
                            });
                        // Unit rates divide the assembly's money by its primary quantity; the
                        // quantity and unit come from Primary, which may be null.
                        add(new object?[]
                        {
                            h.Wbs, asm.Code, null, asm.Name,
                            string.Join(" · ", asm.Types.Select(t => t.TypeName)),
                            asm.Primary?.Item1, asm.Primary?.Item2,
                            BoqWindow.unitCost(asm.Money.Mat, asm.Primary?.Item1), BoqWindow.unitCost(asm.Money.Lab, asm.Primary?.Item1),
                            null,
                            asm.Money.Mat, asm.Money.Lab, asm.Money.Total, null,
                        });
                        foreach (var line in asm.Lines)
                        {
                            // A line cut into parts prints a summary row with the piece count,
                            // followed by one row per length.
                            if (line.Parts is { Count: > 0 } parts)
                            {
                                add(new object?[]
                                {
                                    h.Wbs,
                                    line.CostCode.Length > 0
                                        ? Recipes.LineCode(asm.Code, line.CostCode) : asm.Code,
                                    ++seq, line.Name, line.Problem ?? line.Remark,
                                    line.PieceCount, asm.PieceUnit,
                                    null, null,
                                    line.WastePct,
                                    line.Money.Mat, line.Money.Lab, line.Money.Total,
                                    line.CostCode,
                                });
                                foreach (var p in parts)
                                {
                                    var m = line.MoneyOf(p);
                                    // Per-piece rates are the part's money over its count; for
                                    // example, 1,000 of material across 4 pieces shows 250 each.
                                    add(new object?[]
                                    {
                                        h.Wbs, null, null, $"    ยาว {p.LengthM:#,##0.00} ม.", null,
                                        p.Count, asm.PieceUnit,
                                        m.Mat / p.Count, m.Lab / p.Count, null,
                                        m.Mat, m.Lab, m.Total, null,
                                    });
                                }
                                // Skips the plain-row output so a cut line is not printed twice.
                                continue;
                            }
                            // Percent rows print the charge in บาท and null rates, matching
                            // the app's grid — a fraction under ราคา/หน่วย reads as a number.
                            add(new object?[]
                            {
                                h.Wbs,
                                line.CostCode.Length > 0
                                    ? Recipes.LineCode(asm.Code, line.CostCode) : asm.Code,
                                ++seq, line.Name, line.Problem ?? line.Remark,
                                line.ShownQty, line.Percent ? "บาท" : line.Unit,
                                line.Percent ? null : line.MatRate,
                                line.Percent ? null : line.ShownLabRate,
                                line.WastePct,
                                line.Money.Mat, line.Money.Lab, line.Money.Total,
                                line.CostCode,
                            });
                        }
                    }
                    // Manual lines come after all assemblies of the heading and are labelled as
                    // entered by hand in place of an assembly code.
                    foreach (var line in h.Manual)
                        add(new object?[]
                        {
                            h.Wbs, "กรอกเอง",
                            ++seq, line.Name, line.Problem ?? line.Remark,
                            line.ShownQty, line.Unit, line.MatRate, line.ShownLabRate,
                            line.WastePct, line.Money.Mat, line.Money.Lab, line.Money.Total,
                            line.CostCode,
                        });
                }
            }

            // Only I/O and access failures are caught and reported in the status bar; any other
            // exception propagates to the caller.
            try
            {
                XlsxWriter.Write(file.FileName, "BOQ", table,
                                 keep.Select(k => columns[k].Item2).ToArray());
                status.Foreground = Arctic.Brush("Muted");
                status.Text       = "ส่งออกแล้ว — " + Path.GetFileName(file.FileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Parts.Problem(status, "บันทึกไฟล์ไม่ได้ — ไฟล์อาจเปิดอยู่ใน Excel (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Starts in the report folder when it is set and exists, otherwise in My Documents;
        /// returns null when the user cancels.
        /// </summary>
        internal string? AskPdfPath(string name, string title)
        {
            string folder = host.ReportFolder.Length > 0
                         && Directory.Exists(host.ReportFolder)
                ? host.ReportFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var dlg = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                InitialDirectory = folder,
                FileName = name,
                Title = title,
            };
            return dlg.ShowDialog(glass.Window) == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Renders one PDF from the given sheet and finance values, not from live state, so draft
        /// and revision rendering share this path. It returns true after writing and opening the
        /// file, or false on I/O or access failure.
        /// </summary>
        internal bool WritePdf(string path, ModelBoq sheet, EstimateFinance money,
                               Company? company, string estimator, DateTimeOffset date,
                               string revision, (string Name, string Code, string Client, string Address) project)
        {
            try
            {
                // The company is looked up again by Id to find its logo; if that lookup finds
                // nothing, the report is written without a logo.
                Company? c = company is { } sel ? companies.Find(sel.Id) : null;
                var input = new global::Obtalix.Pdf.BoqReportInput(
                    project.Name, project.Code, project.Client, project.Address,
                    date, sheet, library.Wbs(),
                    sheet.Totals(money), company,
                    c is null ? null : companies.LogoPath(c), estimator,
                    new ProductImages(ProductImages.DefaultDirectory).PathOf,
                    revision, HiddenColumns());
                // The writer is given the assembly's own folder, falling back to the application
                // base directory when the location has no directory.
                var baseDir = Path.GetDirectoryName(typeof(BoqWindow).Assembly.Location)
                           ?? AppContext.BaseDirectory;
                new global::Obtalix.Pdf.BoqReportWriter(baseDir).Write(input, path);
                status.Foreground = Arctic.Brush("Muted");
                status.Text       = "บันทึกรายงานแล้ว — " + Path.GetFileName(path);
                OpenFile(path);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Parts.Problem(status, "บันทึกไฟล์ไม่ได้ — ไฟล์อาจเปิดอยู่ (" + ex.Message + ")");
                return false;
            }
        }

        /// <summary>
        /// Null when the settings hold no company Id, or when the lookup finds none for it.
        /// </summary>
        internal Company? ReportCompany()
        {
            return settings.CompanyId is { } id ? companies.Find(id) : null;
        }

        /// <summary>
        /// A draft carries an empty revision label and the current time, and is not recorded in the
        /// revision store.
        /// </summary>
        internal void SaveDraftPdf()
        {
            var file = AskPdfPath($"{host.ModelName}_BOQ {DateTime.Now:yyyy-MM-dd}.pdf",
                                  "บันทึกรายงาน BOQ (ฉบับร่าง)");
            if (file is not null)
                WritePdf(file, boq, finance, ReportCompany(), settings.Estimator,
                         DateTimeOffset.Now, string.Empty,
                         (host.ProjectName, host.ProjectCode, host.Client, host.Address));
        }

        internal void IssueRevision()
        {
            // The next number is the highest issued number plus one; for example, revisions 1, 2
            // and 3 give 4, and an empty store gives 1.
            int next = store.Revisions().Select(r => r.Number).DefaultIfEmpty(0).Max() + 1;
            var file = AskPdfPath(BoqRevisions.FileName(host.ModelName, next), "ส่งจัดทำรายงาน — " + BoqRevisions.Label(next));
            if (file is null) return;

            // The revision is stored before the PDF is written, so a failed write still leaves an
            // issued revision with no PDF path. The PDF is then rendered from the returned
            // record's fields.
            var rev = store.IssueRevision(new BoqRevision(0, DateTimeOffset.Now,
                host.ProjectName, host.ProjectCode, host.Client, host.Address, boq.Headings, finance, byLevel,
                ReportCompany(), settings.Estimator, null));
            if (WritePdf(file, rev.Boq, rev.Finance, rev.Company, rev.Estimator, rev.IssuedAt, rev.Label,
                         (rev.ProjectName, rev.ProjectCode, rev.Client, rev.Address)))
                store.SetRevisionPdf(rev.Number, file);
            // The status is read back from the store, so it names the saved PDF, or tells the user
            // to reprint when the write failed.
            status.Text = "ส่งจัดทำรายงานแล้ว — " + rev.Label
                        + (store.Revision(rev.Number).PdfPath is { } saved
                              ? " · " + Path.GetFileName(saved)
                              : " · ยังไม่มี PDF (กด พิมพ์ซ้ำ)");
            FillRevisions();
        }

        /// <summary>
        /// Re-renders a stored revision from its snapshot, replacing its recorded PDF path only
        /// when writing succeeds.
        /// </summary>
        internal void Reprint(int number)
        {
            var rev  = store.Revision(number);
            var file = AskPdfPath(BoqRevisions.FileName(host.ModelName, number), "พิมพ์ซ้ำ — " + rev.Label);
            if (file is null) return;
            if (WritePdf(file, rev.Boq, rev.Finance, rev.Company, rev.Estimator, rev.IssuedAt, rev.Label,
                         (rev.ProjectName, rev.ProjectCode, rev.Client, rev.Address)))
            {
                store.SetRevisionPdf(number, file);
                FillRevisions();
            }
        }

        /// <summary>
        /// Rebuilds the whole revisions panel from the store each time, starting with its title.
        /// </summary>
        internal void FillRevisions()
        {
            revisionsBox.Children.Clear();
            revisionsBox.Children.Add(new TextBlock
            {
                Text = "ฉบับที่ส่งแล้ว", FontSize = 15, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
            });

            var past = store.Revisions();
            if (past.Count == 0)
            {
                revisionsBox.Children.Add(new TextBlock
                {
                    Text = "ยังไม่มี — กด ส่งจัดทำรายงาน เพื่อเก็บใบตอนนี้เป็น Rev.01",
                    FontSize   = 12, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap,
                });
                return;
            }
            foreach (var r in past)
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };

                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                // Checked when the list is built, so a PDF deleted afterwards leaves the button
                // enabled until the next rebuild.
                var existsAndOpen = r.PdfPath is { } rp && File.Exists(rp);
                var open   = new Button { Style = Arctic.Style("Kh.Button.Icon"), Width = 28, Height = 28,
                    Content   = Icons.Shape("M11 4a7 7 0 1 0 0.01 0z M20 20l-4-4", 13, Arctic.Brush("Accent"), 1.6),
                    ToolTip   = existsAndOpen ? "เปิด " + Path.GetFileName(r.PdfPath!) : "ไม่พบไฟล์ PDF — กด พิมพ์ซ้ำ",
                    IsEnabled = existsAndOpen };
                AutomationProperties.SetName(open, "เปิด PDF " + r.Label);
                // Each handler captures its own loop variable, so every button acts on its own
                // revision.
                open.Click += delegate { OpenFile(r.PdfPath!); };
                var reprint = new Button { Style = Arctic.Style("Kh.Button.Icon"), Width = 28, Height = 28,
                    Content   = Icons.Shape("M12 4v12 M7 11l5 5 5-5 M5 20h14", 13, Arctic.Brush("Accent"), 1.6),
                    ToolTip   = "พิมพ์ซ้ำ " + r.Label + " จากใบที่เก็บไว้",
                    Margin    = new Thickness(4, 0, 0, 0) };
                AutomationProperties.SetName(reprint, "พิมพ์ซ้ำ " + r.Label);
                reprint.Click += delegate { Reprint(r.Number); };
                actions.Children.Add(open);
                actions.Children.Add(reprint);
                DockPanel.SetDock(actions, Dock.Right);
                row.Children.Add(actions);

                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = r.Label, FontWeight = FontWeights.Medium,
                                                  Foreground = Arctic.Brush("Accent") });
                text.Children.Add(new TextBlock
                {
                    Text       = r.IssuedAt.ToLocalTime().ToString("d MMM yyyy HH:mm", ScanDates.Thai)
                               + " · " + Money(r.GrandTotal),
                    FontSize   = 11.5,
                    Foreground = Arctic.Brush("Muted"),
                });
                row.Children.Add(text);

                revisionsBox.Children.Add(row);
            }
        }

        internal void RefreshNow()
        {
            Refresh();
        }

        /// <summary>
        /// Remembers the navigation column's width after the splitter drag ends.
        /// </summary>
        internal void KeepNavWidth(object s, System.Windows.Controls.Primitives.DragCompletedEventArgs _)
        {
            KeptNavWidth = navColumn.ActualWidth;
        }
    }

    private sealed partial class NodeScope
    {
        /// <summary>
        /// These fields are filled in after construction, as the null! initialisers imply, so the
        /// handlers below assume they are set before any event fires.
        /// </summary>
        public BoqNode node = null!;
        public BoqAssembly assembly = null!;
        public BoqType? own;
        public BoqHeading heading = null!;
        public BoqAssembly recipeOf = null!;
        public BoqType type = null!;
        public BoqAssembly of = null!;
        public BoqProductLine line = null!;
        public Session scope = null!;

        internal void OpenClicked(object sender, RoutedEventArgs e)
        {
            // Toggles the open state of this node's key in the session's open set.
            scope.Toggle(scope.open!, node.Key);
        }

        /// <summary>
        /// True when the picked code equals this node's assembly code, compared exactly.
        /// </summary>
        internal bool IsOwnCode(CodePick p)
        {
            return p.Code == assembly.Code;
        }
    }
}
