/*
 * Builds the BOQ PDF page by page, drawing on one shared PdfSharp graphics surface and a vertical
 * cursor. Write loads the input, computes the column layout and opens the document. It then calls
 * the page builders in a fixed order. Each builder starts with NewPage, which replaces the current
 * graphics and resets the cursor, then advances the cursor row by row; Need and the inline height
 * checks start a fresh page when a row would cross the bottom limit. Every graphics object stays
 * open in a list until all pages exist, so the footers can print the final page count. All text
 * goes through WPF FormattedText and is drawn as filled outlines.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

using PdfSharp.Drawing;
using PdfSharp.Pdf;

using Obtalix.Core.Estimate;
using Library = Obtalix.Core.Estimate.Library;

namespace Obtalix.Pdf;

/// <summary>
/// Renders one BOQ as a PDF: cover, project and value summaries, then a summary and a detail pass
/// for every WBS division, then the material appendix. PdfSharp has no word wrap or Thai shaping
/// of its own, so wrap and content-fit lean on <see cref="FormattedText"/> measured at the exact
/// point size. Pages are A4 landscape with 34pt margins.
/// </summary>
public sealed class BoqReportWriter
{
    /// <summary>
    /// Sizes are in points; Row is the advance after an assembly title or manual-items heading, and
    /// the height a part row asks for.
    /// </summary>
    private const double PageW = 841.92;
    private const double PageH = 595.28;
    private const double Margin = 34;
    private const double Row = 17;

    /// <summary>
    /// Shared palette; Warn marks missing recipes, unpriced lines and lines with a problem note.
    /// </summary>
    private static readonly XColor Ink = XColor.FromArgb(0x1e, 0x2a, 0x36);
    private static readonly XColor Muted = XColor.FromArgb(0x6b, 0x7a, 0x8a);
    private static readonly XColor Accent = XColor.FromArgb(0x55, 0x8b, 0xc0);
    private static readonly XColor Deep = XColor.FromArgb(0x1b, 0x5e, 0xa6);
    private static readonly XColor Band1 = XColor.FromArgb(0xe3, 0xeb, 0xf6);
    private static readonly XColor Band2 = XColor.FromArgb(0xf0, 0xf4, 0xfa);
    private static readonly XColor Rule = XColor.FromArgb(0xdd, 0xe4, 0xec);
    private static readonly XColor Warn = XColor.FromArgb(0x8a, 0x53, 0x00);
    private static readonly XColor White = XColor.FromArgb(0xff, 0xff, 0xff);
    /// <summary>
    /// Thai culture handed to every FormattedText, so measuring and outline drawing use the same
    /// shaping.
    /// </summary>
    private static readonly CultureInfo Th = CultureInfo.GetCultureInfo("th-TH");

    // The edges of the full nine-column table, left to right.
    private static readonly double[] FullEdge = [64, 0, 438, 492, 552, 608, 678, 740, PageW - Margin];
    /// <summary>
    /// Maps each table index to the column a user can hide; indexes 0 and 1 are never looked up
    /// because Layout always keeps them shown.
    /// </summary>
    private static readonly BoqColumn[] ColumnAt =
       [BoqColumn.Qty, BoqColumn.Qty, BoqColumn.Qty, BoqColumn.Unit, BoqColumn.MatRate,
        BoqColumn.LabRate, BoqColumn.MatTotal, BoqColumn.LabTotal, BoqColumn.Total];
    /// <summary>
    /// Index into the per-write visibility array; 2 to 8 are the quantity, unit, two rates and
    /// three totals columns.
    /// </summary>
    private bool Shown(int column) => _shown[column];
    /// <summary>
    /// Room for a wrapped product name: with every column shown, 438 − 64 − 90 = 284 points; with
    /// quantity hidden, the margin shrinks to 20.
    /// </summary>
    private double NameWidth => Edge[2] - Edge[0] - (Shown(2) ? 90 : 20);

    /// <summary>
    /// Rebuilds the edges for the columns the user still shows: a hidden column takes no width and
    /// the shown ones pack against the right margin. The first two columns are always shown.
    /// </summary>
    private void Layout(IReadOnlySet<BoqColumn>? hidden)
    {
        // Index i stays shown when it is one of the first two, when nothing is hidden, or when its
        // column is not in the hidden set.
        _shown = [.. Enumerable.Range(0, 9).Select(i => i < 2 || hidden is null || !hidden.Contains(ColumnAt[i]))];
        var edge = (double[])FullEdge.Clone();
        // Works right to left from the fixed right margin: each edge sits one column-width left of
        // the next shown edge. Hiding LabTotal (7) gives edge 7 = 740, edge 6 = 740 (zero width),
        // edge 5 = 740 − 70 = 670, so the remaining columns shift right and the name area widens.
        for (var i = 7; i >= 2; i--) edge[i] = edge[i + 1] - (_shown[i + 1] ? FullEdge[i + 1] - FullEdge[i] : 0);
        // The clone keeps FullEdge untouched, so the next Write starts again from the full widths.
        Edge = edge;
    }
    /// <summary>
    /// Read by the detail-page helpers; a right-aligned value in column i ends 4 points inside
    /// Edge[i], and the unit column starts 8 points after Edge[2].
    /// </summary>
    private double[] Edge = FullEdge;
    private bool[] _shown = [.. Enumerable.Repeat(true, 9)];

    /// <summary>
    /// Graphics for every page created so far, kept open so Write can add footers once the page
    /// count is known.
    /// </summary>
    private readonly List<XGraphics> _pages = [];
    private readonly Typeface _regular;
    private readonly Typeface _medium;
    /// <summary>
    /// These fields are set by Write and NewPage before any page builder reads them.
    /// </summary>
    private PdfDocument _doc = null!;
    private XGraphics _g = null!;
    private BoqReportInput _in = null!;
    /// <summary>
    /// Top of the next row in points from the page top; every drawing helper reads and advances it.
    /// </summary>
    private double _y;

    public BoqReportWriter(string baseDirectory)
    {
        // The trailing separator makes the base URI a folder, so "./#Kanit" resolves to font files
        // inside Fonts; Leelawadee UI is the fallback family.
        var family = new FontFamily(new Uri(Path.Combine(baseDirectory, "Fonts") + Path.DirectorySeparatorChar),
            "./#Kanit, Leelawadee UI");
        _regular = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        _medium = new Typeface(family, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
    }

    /// <summary>
    /// Resets all per-report state first, so one writer can produce several reports in turn.
    /// </summary>
    public void Write(BoqReportInput input, string path)
    {
        ArgumentNullException.ThrowIfNull(input);
        _in = input;
        // Must run before any page is drawn, because headers and rows read Edge and the visibility
        // array.
        Layout(input.Hidden);
        _pages.Clear();
        _doc = new PdfDocument();
        try
        {
            _doc.Info.Title = $"BOQ {input.ProjectName}";
            _doc.Info.Author = "OBTALIX Revit Add-in";
            Cover();
            ProjectSummary();
            ValueSummary();
            // Each division gets its summary page followed at once by its detail pages.
            foreach (var division in BoqReport.Divisions(input.Boq, input.Wbs))
            {
                DivisionSummary(division);
                DivisionDetail(division);
            }
            Appendix();
            // Footers are added only now, when the total is final; the cover (page 1) gets none.
            // Each page's graphics is then disposed before the document is saved.
            for (var n = 0; n < _pages.Count; n++)
            {
                if (n > 0)
                {
                    Text(_pages[n], $"สร้างโดย OBTALIX Revit Add-in · {input.ProjectName}", Margin, PageH - 26, 7.5,
                        _regular, Muted);
                    TextRight(_pages[n], $"หน้า {n + 1} / {_pages.Count}", PageW - Margin, PageH - 26, 7.5,
                        _regular, Muted);
                }
                _pages[n].Dispose();
            }
            _doc.Save(path);
        }
        finally
        {
            // Runs on success and on failure; Save is reached only after every page is drawn and
            // closed.
            _doc.Dispose();
        }
    }

    // ── Pages ─────────────────────────────────────────────────────────────────

    private void Cover()
    {
        // The cover skips the running header.
        NewPage(header: false);
        // Without a company the brand block is left out, rather than drawing the generic title the
        // block would fall back to.
        if (_in.Company is not null) CompanyBlock(44, Margin);
        TextRight(_g, $"เลขที่โครงการ : {Or(_in.ProjectCode)}", PageW - Margin, 44, 10, _medium, Ink);
        if (_in.Revision.Length > 0) TextRight(_g, $"ฉบับ {_in.Revision}", PageW - Margin, 62, 12, _medium, Deep);
        Text(_g, "บัญชีรายการวัสดุก่อสร้าง", 44, 150, 34, _medium, Ink);
        Text(_g, "BOQ (Bill of Quantities)", 44, 200, 15, _medium, Ink);
        // A blank client falls back to the project name for the pill.
        var client = _in.Client.Length > 0 ? _in.Client : _in.ProjectName;
        // The pill is the measured text plus 18 points of padding on each side; the text starts 18
        // points in at x = 62.
        var pillW = Width(client, 16, _medium) + 36;
        _g.DrawRoundedRectangle(new XSolidBrush(XColor.FromArgb(0xd6, 0xec, 0xf8)), 44, 236, pillW, 36, 18, 18);
        Text(_g, client, 62, 243, 16, _medium, Deep);
        // 150 points above the page bottom; the 100-point box ends 50 points above it.
        const double infoTop = 445.28;
        _g.DrawRoundedRectangle(new XPen(Rule, 1), new XSolidBrush(Band2), 44, infoTop, PageW - 88, 100, 12, 12);
        var infoY = infoTop + 16;
        // Four label/value rows, 19 points apart; Or turns a blank or dash-only value into a
        // single dash.
        foreach (var (label, value) in new[]
        {
            ("เลขที่โครงการ :", Or(_in.ProjectCode)), ("ชื่อโครงการ :", Or(_in.ProjectName)),
            ("เจ้าของโครงการ :", Or(_in.Client)), ("สถานที่ก่อสร้าง :", Or(_in.Address)),
        })
        {
            Text(_g, label, 68, infoY, 10.5, _regular, Ink);
            Text(_g, value, 204, infoY, 10.5, _medium, Ink);
            infoY += 19;
        }
    }

    private void ProjectSummary()
    {
        NewPage();
        Title("ใบแสดงรายการประมาณราคา (สรุปภาพรวมโครงการ)");
        // Rolled up to WBS level 2; with priceLevel 2, level-1 rows are plain bands and level-2
        // rows carry money.
        SummaryTable("หมวดงาน (Level 1-2)", BoqReport.Rollup(_in.Boq, _in.Wbs, 2), priceLevel: 2);
        // Headings with no WBS code are summed into one extra level-2 row; passing a null head
        // continues the table without a second header bar.
        var outside = _in.Boq.Headings.Where(h => h.Wbs.Length == 0).ToList();
        if (outside.Count > 0)
            SummaryTable(null, [new BoqReportRow(string.Empty, "ยังไม่ผูก WBS", 2,
                new LineMoney(outside.Sum(h => h.Money.Mat), outside.Sum(h => h.Money.Lab)))], priceLevel: 2);
    }

    private void ValueSummary()
    {
        NewPage();
        Title("สรุปมูลค่างานประมาณราคา (Summary)");
        // Totals are printed as supplied; this page does no arithmetic on them.
        var t = _in.Totals;
        _y += 10;
        Pair("รวมค่าวัสดุ (Material)", Money(t.Mat));
        Pair("รวมค่าแรง (Labor)", Money(t.Labor));
        Pair($"ค่าดำเนินการ วัสดุสิ้นเปลือง ค่าเช่าเครื่องจักร (Overhead) ({Pct(t.ConsPct)}%)", Money(t.ConsVal));
        Pair($"กำไร (Profit) ({Pct(t.ProfPct)}%)", Money(t.ProfVal));
        // The discount row appears only when non-zero and is shown as a negative amount.
        if (t.Discount != 0) Pair("ส่วนลด (Discount)", Money(-t.Discount));
        Pair("รวมก่อนภาษี (Sub-Total)", Money(t.Amount));
        Pair(t.VatOn ? $"ภาษีมูลค่าเพิ่ม (VAT) ({Pct(t.VatPct)}%)" : "ภาษีมูลค่าเพิ่ม (VAT) (ไม่คิด)", Money(t.VatVal));
        // A heavier rule sets the grand total apart from the rows above.
        _g.DrawLine(new XPen(Accent, 1.6), 470, _y - 5, PageW - Margin, _y - 5);
        Pair(t.VatOn ? "มูลค่ารวมสุทธิ (รวม VAT) (Grand Total)" : "มูลค่ารวมสุทธิ (Grand Total)", Money(t.GrandTotal), strong: true);
        // The price per square metre is printed only for a positive floor area.
        if (t.AreaSqm > 0) Pair($"ราคาต่อตารางเมตร (พื้นที่ {Money(t.AreaSqm)} ตร.ม.)", $"{Money(t.PriceSqm)} ฿/ตร.ม.");
        _y += 6;
        // A dashed 30-point box holding the grand total spelled out by BahtText, right-aligned
        // inside it.
        _g.DrawRoundedRectangle(
            new XPen(Rule, 0.8) { DashStyle = XDashStyle.Dash },
            Margin, _y, PageW - 2 * Margin, 30, 8, 8);
        TextRight(_g, $"( {BahtText.Of(t.GrandTotal)} )", PageW - Margin - 8, _y + 8, 11, _medium, Ink);
        // Three signature blocks: the role below a dotted rule, the name above it.
        const double signY = 485.28;
        const double signGap = 20;
        // Three equal blocks with two 20-point gaps: (841.92 − 68 − 40) / 3 = 244.64 points each.
        var signW = (PageW - 2 * Margin - signGap * 2) / 3;
        string[] signRole = ["ผู้จัดทำ", "ผู้ตรวจสอบ", "ผู้อนุมัติ / ผู้ว่าจ้าง"];
        for (var i = 0; i < 3; i++)
        {
            var left = Margin + i * (signW + signGap);
            _g.DrawLine(new XPen(Muted, 0.6) { DashStyle = XDashStyle.Dot }, left, signY, left + signW, signY);
            var roleW = Width(signRole[i], 10.5, _medium);
            // Centred under its rule by subtracting the measured role width from the block width.
            Text(_g, signRole[i], left + (signW - roleW) / 2, signY + 8, 10.5, _medium, Ink);
            // The estimator fills the first block and the client the third; the middle block never
            // gets a name.
            var name = i switch
            {
                0 => _in.Estimator.Trim(),
                2 => _in.Client.Trim(),
                _ => string.Empty,
            };
            // A blank or dash-only name leaves the cell empty.
            var shown = name.Trim(['-', '—', ' ']).Length > 0 ? $"( {name} )" : string.Empty;
            if (shown.Length > 0)
                Text(_g, shown, left + (signW - Width(shown, 9.5, _regular)) / 2, signY - 18, 9.5, _regular, Ink);
        }
    }

    private void DivisionSummary(BoqDivision division)
    {
        NewPage();
        Title($"ใบแสดงรายการ (สรุปหมวด: {division.Name})");
        // A division without a WBS code lists its headings as level-3 rows under a zero-money
        // level-1 title. Otherwise the level-3 rollup is filtered to the division's own code and
        // codes under it.
        var rows = division.Wbs.Length == 0
            ? division.Headings.Select(h => new BoqReportRow(string.Empty, h.Name, 3, h.Money)).Prepend(
                new BoqReportRow(string.Empty, division.Name, 1, new LineMoney(0, 0))).ToList()
            : BoqReport.Rollup(_in.Boq, _in.Wbs, 3).Where(r => Library.Wbs.IsUnder(r.Wbs, division.Wbs) || r.Wbs == division.Wbs).ToList();
        // priceLevel 3 leaves levels 1 and 2 as bands without money; the division total is drawn
        // beneath.
        SummaryTable("หมวดงาน (Level 1-3)", rows, priceLevel: 3,
            new BoqReportRow(string.Empty, $"รวมหมวด {division.Name}", 1, division.Money));
    }

    private void DivisionDetail(BoqDivision division)
    {
        NewPage();
        Title($"ใบแสดงรายการประมาณราคา (รายละเอียด: {division.Name})");
        DetailHead();
        // Level-2 groups under this division, used for the group bands; empty for a division
        // without a WBS code, so those bands fall back to the raw code and zero money.
        var groups = division.Wbs.Length == 0
            ? []
            : BoqReport.Rollup(_in.Boq, _in.Wbs, 2)
                .Where(r => Library.Wbs.IsUnder(r.Wbs, division.Wbs) || r.Wbs == division.Wbs).ToList();
        // A single line counter runs through every heading, assembly and manual item of the
        // division.
        var n = 0;
        BandRow(division.Wbs, division.Name, division.Money, Band1, 0);
        // The last level-2 parent banded, so consecutive headings under one group print its band
        // once; a parent that returns after another group is banded again.
        string? carried = null;
        foreach (var heading in division.Headings)
        {
            // A heading without a WBS code has no parent and never opens a group band.
            var parent = heading.Wbs.Length > 0 ? Library.Wbs.Parent(heading.Wbs) : null;
            if (parent is not null && Library.Wbs.Level(parent) == 2 && parent != carried)
            {
                carried = parent;
                var g = groups.FirstOrDefault(r => r.Wbs == parent);
                BandRow(parent, g?.Name ?? parent, g?.Money ?? new LineMoney(0, 0), Band2, 18);
            }
            // A heading whose code equals the division's is already shown by the division band;
            // headings without a code always get their own band.
            if (heading.Wbs.Length == 0 || heading.Wbs != division.Wbs)
                BandRow(heading.Wbs, heading.Name, heading.Money, Band2, 36);
            // Assemblies are grouped by building level, and the groups are ordered by the smallest
            // LevelOrder they contain.
            foreach (var level in heading.Assemblies.GroupBy(a => a.Level).OrderBy(g => g.Min(a => a.LevelOrder)))
            {
                foreach (var assembly in level)
                {
                    // A level subtotal row precedes the first assembly of each named level;
                    // assemblies with an empty level get none.
                    if (level.Key.Length > 0 && assembly == level.First())
                        LevelRow(level.Key, new LineMoney(level.Sum(a => a.Money.Mat), level.Sum(a => a.Money.Lab)));
                    Need(21);
                    // When a primary quantity exists, its amount and unit are appended to the
                    // assembly title.
                    var primary = assembly.Primary is { } p
                        ? $"  ·  {Money(p.Item1)} {p.Item2}" : string.Empty;
                    Text(_g, Fit($"{assembly.Code}  {assembly.Name}{primary}"
                        + (assembly.Source == CodeSource.Guessed ? "  (เดาจาก Category)" : string.Empty), Edge[2] - Margin - 70, 9),
                        Edge[0] + 30, _y + 2, 9, _medium, Deep);
                    // Type names are joined and fitted into 250 points against the right margin.
                    TextRight(_g, Fit(string.Join(" · ", assembly.Types.Select(t => t.TypeName)), 250, 7.5),
                        Edge[8] - 4, _y + 3, 7.5, _regular, Muted);
                    _y += Row;
                    // Without a recipe an assembly gets a warning line and no product lines.
                    if (!assembly.HasRecipe)
                    {
                        Text(_g, $"ยังไม่มีสูตรของ {assembly.Code} — ไม่มีบรรทัด", Edge[0] + 40, _y, 8, _regular, Warn);
                        _y += 15;
                    }
                    foreach (var line in assembly.Lines)
                    {
                        LineRow(++n, line, assembly.PieceUnit);
                        // A line with length parts is followed by one row per part; a null Parts
                        // list draws none.
                        foreach (var part in line.Parts ?? [])
                            PartRow(line, part, assembly.PieceUnit);
                    }
                }
            }
            // Manual lines follow the assemblies and share the same numbering.
            if (heading.Manual.Count > 0)
            {
                Need(21);
                Text(_g, "รายการเพิ่มเติม (กรอกเอง)", Edge[0] + 30, _y + 2, 9, _medium, Deep);
                _y += Row;
                foreach (var line in heading.Manual)
                    LineRow(++n, line);
            }
        }
        // Reserves room for the rule and the division total so they stay together.
        Need(23);
        _g.DrawLine(new XPen(Accent, 1.4), Margin, _y, PageW - Margin, _y);
        _y += 4;
        Text(_g, $"รวมหมวด {division.Name}", Edge[0] + 6, _y + 2, 9.5, _medium, Accent);
        Money3(division.Money, _medium, Accent);
        _y += 21;
    }

    private void Appendix()
    {
        NewPage();
        Title("ภาคผนวก : สรุปรายการวัสดุ/สินค้าทั้งหมด");
        // Column edges local to the appendix table; drawn values align against them like Edge on
        // detail pages.
        double[] right = [108, 0, 600, 660, 740, PageW - Margin];
        // Redrawn after every page break, so each appendix page starts with the column header.
        void Head()
        {
            _g.DrawRectangle(new XSolidBrush(Accent), Margin, _y, PageW - 2 * Margin, 23);
            Text(_g, "ลำดับ", 38, _y + 4, 8.5, _medium, White);
            Text(_g, "รูป", 68, _y + 4, 8.5, _medium, White);
            Text(_g, "รายการ / รายละเอียดสินค้า", right[0] + 8, _y + 4, 8.5, _medium, White);
            TextRight(_g, "จำนวนรวม", right[2] - 4, _y + 4, 8.5, _medium, White);
            Text(_g, "หน่วย", right[2] + 8, _y + 4, 8.5, _medium, White);
            TextRight(_g, "ค่าวัสดุ/หน่วย", right[4] - 4, _y + 4, 8.5, _medium, White);
            TextRight(_g, "ค่าแรง/หน่วย", right[5] - 4, _y + 4, 8.5, _medium, White);
            _y += 27;
        }
        Head();
        var n = 0;
        foreach (var product in BoqReport.Products(_in.Boq))
        {
            // Each product takes 30 points; a page break happens when that would pass 54 points
            // above the page bottom.
            if (_y + 30 > PageH - 54) { NewPage(); Head(); }
            Text(_g, (++n).ToString(CultureInfo.InvariantCulture), 42, _y + 6, 9, _regular, Ink);
            // The image path comes from an optional callback keyed by product code; a missing
            // callback, path or file leaves the picture cell blank.
            var image = _in.ImageOf?.Invoke(product.Code);
            if (image is not null && File.Exists(image))
            {
                try
                {
                    using var picture = XImage.FromFile(image);
                    // Fits the picture into a 38×24 box keeping its aspect; Math.Max guards
                    // zero-pixel sizes. A 200×100 image scales by min(0.19, 0.24) = 0.19 to 38×19.
                    var scale = Math.Min(38.0 / Math.Max(1, picture.PixelWidth), 24.0 / Math.Max(1, picture.PixelHeight));
                    var width = picture.PixelWidth * scale;
                    var height = picture.PixelHeight * scale;
                    // Centred in the 44-point cell starting at x = 64, and vertically in 24
                    // points.
                    _g.DrawImage(picture, 64 + (44 - width) / 2, _y + (24 - height) / 2, width, height);
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or NotSupportedException)
                {
                }
            }
            Text(_g, product.Code, right[0] + 8, _y, 7.5, _regular, Muted);
            Text(_g, Fit(product.Name, right[2] - right[0] - 90, 9.5), right[0] + 8, _y + 11, 9.5, _regular, Ink);
            TextRight(_g, Money(product.Qty), right[2] - 4, _y + 6, 9, _regular, Ink);
            Text(_g, product.Unit, right[2] + 8, _y + 6, 9, _regular, Ink);
            TextRight(_g, Money(product.MatRate), right[4] - 4, _y + 6, 9, _regular, Ink);
            TextRight(_g, Money(product.LabRate), right[5] - 4, _y + 6, 9, _regular, Ink);
            _y += 30;
            _g.DrawLine(new XPen(Rule, 0.5), Margin, _y - 4, PageW - Margin, _y - 4);
        }
    }

    // ── Layout ────────────────────────────────────────────────────────────────

    private void NewPage(bool header = true)
    {
        // The previous page's graphics stays open in _pages; only _g moves to the new page.
        var page = _doc.AddPage();
        page.Width = XUnit.FromPoint(PageW);
        page.Height = XUnit.FromPoint(PageH);
        _g = XGraphics.FromPdfPage(page);
        _pages.Add(_g);
        // The cursor restarts at the top margin for every page.
        _y = Margin;
        if (!header) return;
        // Returns the bottom of the company block, so the rule below clears both header columns.
        var left = CompanyBlock(Margin, _y);
        var y = _y;
        // The right header: project, client, address, listing date and revision.
        (string, string)[] fields = [("รหัสโครงการ : ", _in.ProjectCode), ("ชื่อโครงการ : ", _in.ProjectName),
            ("ชื่อลูกค้า : ", _in.Client), ("สถานที่ตั้ง : ", _in.Address),
            ("วันที่ทำรายการ : ", _in.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
            .. (_in.Revision.Length > 0 ? new[] { ("ฉบับ : ", _in.Revision) } : [])];
        foreach (var (label, value) in fields)
        {
            var text = Or(value);
            // The value is right-aligned first, then the label is right-aligned to end where the
            // measured value begins.
            TextRight(_g, text, PageW - Margin, y, 8.5, _medium, Ink);
            TextRight(_g, label, PageW - Margin - Width(text, 8.5, _medium), y, 8.5, _regular, Muted);
            y += 12.5;
        }
        // The cursor moves below the taller of the left brand block and the right field list.
        _y = Math.Max(y, left) + 6;
        _g.DrawLine(new XPen(Accent, 1.2), Margin, _y, PageW - Margin, _y);
        _y += 12;
    }

    /// <summary>The tenant's brand block: logo, entity name, English name, then the contact line.</summary>
    private double CompanyBlock(double x, double y)
    {
        var c = _in.Company;
        // With no company the block shows a generic title and the project name, and always reports
        // 40 points of height.
        if (c is null)
        {
            Text(_g, "บัญชีรายการวัสดุก่อสร้าง (BOQ)", x, y + 2, 13, _medium, Ink);
            Text(_g, Or(_in.ProjectName), x, y + 22, 9, _regular, Muted);
            return y + 40;
        }
        var top = y;
        var logo = _in.LogoPath;
        // A logo that is missing, or fails to load with one of the caught exceptions, is skipped
        // and the text block moves up.
        if (logo is not null && File.Exists(logo))
        {
            try
            {
                using var image = XImage.FromFile(logo);
                // Height is fixed at 38 points with width capped at 160, and the drawn height
                // follows the width. A 400×100 logo draws 152×38; a 1000×100 logo caps to 160×16.
                var dw = Math.Min(160.0, 38.0 * image.PixelWidth / Math.Max(1, image.PixelHeight));
                _g.DrawImage(image, x, y, dw, dw * image.PixelHeight / Math.Max(1, image.PixelWidth));
                y += 44;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or NotSupportedException)
            {
                // A tenant logo outside the supported picture formats must not fail the export.
            }
        }
        Text(_g, c.NameTh, x, y, 11.5, _medium, Ink);
        y += 16;
        if (c.NameEn.Length > 0)
        {
            Text(_g, c.NameEn, x, y, 8.5, _medium, Muted);
            y += 12;
        }
        // Phone, email and tax ID are joined with separators, blank ones left out.
        var contact = string.Join(" · ",
            new[] { c.Phone.Length > 0 ? $"โทร: {c.Phone}" : "", c.Email, c.TaxId.Length > 0 ? $"เลขผู้เสียภาษี {c.TaxId}" : "" }
                .Where(t => t.Length > 0));
        // Each address line and the contact line are trimmed, blanks dropped, and fitted into 380
        // points.
        foreach (var line in c.Address.Split('\n').Append(contact).Select(t => t.Trim()).Where(t => t.Length > 0))
        {
            Text(_g, Fit(line, 380, 8), x, y, 8, _regular, Muted);
            y += 11;
        }
        // The block reports at least 40 points of height even when little was drawn.
        return Math.Max(y, top + 40);
    }

    /// <summary>The accent-colored section title, centered on the page.</summary>
    private void Title(string text)
    {
        var w = Width(text, 16, _medium);
        Text(_g, text, (PageW - w) / 2, _y, 16, _medium, Accent);
        _y += 32;
    }

    /// <summary>
    /// A summary table of code, name and three money columns; only rows at or below the price
    /// level show their money.
    /// </summary>
    private void SummaryTable(string? head, IReadOnlyList<BoqReportRow> rows, int priceLevel,
        BoqReportRow? total = null)
    {
        // Local edges for code, name and three money columns; the money values end 6 points inside
        // each edge.
        double[] edges = [104, 0, 616, 710, PageW - Margin];
        if (head is not null)
        {
            _g.DrawRectangle(new XSolidBrush(Accent), Margin, _y, PageW - 2 * Margin, 23);
            Text(_g, "รหัส", Margin + 6, _y + 4, 8.5, _medium, White);
            Text(_g, head, edges[0] + 6, _y + 4, 8.5, _medium, White);
            TextRight(_g, "ค่าวัสดุ", edges[2] - 6, _y + 4, 8.5, _medium, White);
            TextRight(_g, "ค่าแรง", edges[3] - 6, _y + 4, 8.5, _medium, White);
            TextRight(_g, "รวมเป็นเงิน", edges[4] - 6, _y + 4, 8.5, _medium, White);
            _y += 23;
        }
        foreach (var row in rows)
        {
            // Breaks to a new page with the running header only; the table header bar is not
            // repeated.
            if (_y + Row + 6 > PageH - 54) NewPage();
            // Rows below priceLevel are darker, medium-weight bands without money; rows at or
            // below it show material, labour and total.
            var priced = row.Level < priceLevel;
            _g.DrawRectangle(new XSolidBrush(priced ? Band1 : Band2), Margin, _y, PageW - 2 * Margin, 23);
            Text(_g, Dotted(row.Wbs), Margin + 6, _y + 4, 9, priced ? _medium : _regular, Ink);
            // The name is indented 16 points per level below level 1.
            Text(_g, Fit(row.Name, edges[2] - edges[0] - 40, 9.5), edges[0] + 6 + (row.Level - 1) * 16, _y + 4,
                9.5, priced ? _medium : _regular, Ink);
            if (!priced)
            {
                TextRight(_g, Money(row.Money.Mat), edges[2] - 6, _y + 4, 9, _regular, Ink);
                TextRight(_g, Money(row.Money.Lab), edges[3] - 6, _y + 4, 9, _regular, Ink);
                TextRight(_g, Money(row.Money.Total), edges[4] - 6, _y + 4, 9, _regular, Ink);
            }
            _y += 24;
        }
        if (total is not null)
        {
            _g.DrawLine(new XPen(Accent, 1.4), Margin, _y, PageW - Margin, _y);
            _y += 4;
            Text(_g, total.Name, edges[0] + 6, _y + 3, 9.5, _medium, Accent);
            TextRight(_g, Money(total.Money.Mat), edges[2] - 6, _y + 3, 9.5, _medium, Accent);
            TextRight(_g, Money(total.Money.Lab), edges[3] - 6, _y + 3, 9.5, _medium, Accent);
            TextRight(_g, Money(total.Money.Total), edges[4] - 6, _y + 3, 9.5, _medium, Accent);
            _y += 23;
        }
        _y += 8;
    }

    /// <summary>The detail-page header. Repeated on every page so a long report reads on its own.</summary>
    private void DetailHead()
    {
        _g.DrawRectangle(new XSolidBrush(Accent), Margin, _y, PageW - 2 * Margin, 23);
        Text(_g, "ลำดับ", 38, _y + 4, 8.5, _medium, White);
        Text(_g, "รายการ", Edge[0] + 8, _y + 4, 8.5, _medium, White);
        // Indexes line up with Edge; the first two entries are blank because those columns are
        // labelled separately.
        string[] right = ["", "", "จำนวน", "หน่วย", "วัสดุ/หน่วย", "แรง/หน่วย", "วัสดุรวม", "แรงรวม", "รวมเป็นเงิน"];
        for (var i = 2; i < right.Length; i++)
        {
            if (!Shown(i)) continue;
            // The unit column is left-aligned from Edge[2]; the others are right-aligned against
            // their own edge.
            if (i == 3) Text(_g, right[i], Edge[2] + 8, _y + 4, 8.5, _medium, White);
            else TextRight(_g, right[i], Edge[i] - 4, _y + 4, 8.5, _medium, White);
        }
        _y += 27;
    }

    private void Need(double height)
    {
        // The bottom limit is 54 points above the page edge, which keeps clear of the footer at 26
        // points.
        if (_y + height <= PageH - 54) return;
        // A new detail page repeats the table header before the row is drawn.
        NewPage();
        DetailHead();
    }

    private void BandRow(string wbs, string name, LineMoney money, XColor band, double indent)
    {
        // Asks for 68 points, so a band moves to the next page unless about 46 more points fit
        // below it.
        Need(22 + 46);
        _g.DrawRectangle(new XSolidBrush(band), Margin, _y - 2, PageW - 2 * Margin, 21);
        // The code and name may run up to the labour-rate edge; the total columns stay clear.
        Text(_g, Fit($"{Dotted(wbs)}   {name}", Edge[5] - Edge[0] - indent - 20, 9.5), Edge[0] + 6 + indent,
            _y + 1, 9.5, _medium, Ink);
        Money3(money, _medium, Ink);
        _y += 23;
    }

    private void LevelRow(string level, LineMoney money)
    {
        // Like a band, a level subtotal needs 32 points of room below it or it starts a new page.
        Need(19 + 32);
        Text(_g, Fit($"ชั้น  {level}", Edge[5] - Edge[0] - 60, 9.5), Edge[0] + 22, _y + 1, 9.5, _medium, Deep);
        Money3(money, _medium, Deep);
        _y += 19;
    }

    private void PartRow(BoqProductLine line, LengthPart part, string unit)
    {
        Need(Row);
        // Money for this one length; the rate columns show it divided by the part's piece count.
        var m = line.MoneyOf(part);
        Text(_g, $"ยาว {part.LengthM.ToString("#,##0.00", CultureInfo.InvariantCulture)} ม.",
            Edge[0] + 60, _y, 8.5, _regular, Muted);
        if (Shown(2)) TextRight(_g, part.Count.ToString("N0", CultureInfo.InvariantCulture), Edge[2] - 4, _y, 8.5, _regular, Muted);
        if (Shown(3)) Text(_g, unit, Edge[2] + 8, _y, 8.5, _regular, Muted);
        if (Shown(4)) TextRight(_g, Money(m.Mat / part.Count), Edge[4] - 4, _y, 8.5, _regular, Muted);
        if (Shown(5)) TextRight(_g, Money(m.Lab / part.Count), Edge[5] - 4, _y, 8.5, _regular, Muted);
        Money3(m, _regular, Muted);
        _y += 13;
    }

    private void LineRow(int n, BoqProductLine line, string pieceUnit = "")
    {
        // A problem note wins; a priced line shows its remark, and an unpriced line shows a
        // not-yet-priced note.
        var note = line.Problem ?? (line.Priced ? line.Remark : "ยังไม่มีราคา");
        // A long product name wraps rather than run into the quantity columns; the continuation
        // lines add to the row's height.
        var nameLines = Wrap(line.Name, NameWidth, 9);
        // 19 points for the line, 34 with a note line, plus 12 points for each wrapped name line
        // after the first.
        Need((note.Length > 0 ? 34 : 19) + (nameLines.Count - 1) * 12);
        Text(_g, n.ToString(CultureInfo.InvariantCulture), 42, _y, 9, _regular, Ink);
        for (var i = 0; i < nameLines.Count; i++)
            Text(_g, nameLines[i], Edge[0] + 44, _y + i * 12, 9, _regular, Ink);
        // A line with length parts shows its piece count and the assembly's piece unit, and leaves
        // the rates to the part rows.
        var twoLine = line.Parts?.Count > 0;
        if (Shown(2)) TextRight(_g, twoLine ? line.PieceCount.ToString("N0", CultureInfo.InvariantCulture)
            : Money(line.ShownQty), Edge[2] - 4, _y, 9, _regular, Ink);
        // A percent line shows its rate as a percentage in the unit column: a MatRate of 0.05
        // prints as 5%.
        if (Shown(3)) Text(_g, Fit(
            line.Percent ? $"{Pct(line.MatRate * 100)}%" : twoLine ? pieceUnit : line.Unit,
            Edge[3] - Edge[2] - 10, 8.5), Edge[2] + 8, _y, 8.5, _regular, Ink);
        if (!line.Percent && !twoLine)
        {
            if (Shown(4)) TextRight(_g, Money(line.MatRate), Edge[4] - 4, _y, 9, _regular, Ink);
            if (Shown(5)) TextRight(_g, Money(line.ShownLabRate), Edge[5] - 4, _y, 9, _regular, Ink);
        }
        Money3(line.Money, _regular, Ink);
        // The cursor passes the number row and any wrapped name lines before the note.
        _y += 14 + (nameLines.Count - 1) * 12;
        if (note.Length > 0)
        {
            // The waste text joins the note; the note stays muted only for a priced line without a
            // problem.
            Text(_g, Fit($"หมายเหตุ: {note}{(line.WastePct > 0 ? $" · {Waste(line)}" : string.Empty)}", NameWidth, 7.5),
                Edge[0] + 44, _y, 7.5, _regular, line.Priced && line.Problem is null ? Muted : Warn);
            _y += 12;
        }
        else if (line.WastePct > 0)
        {
            Text(_g, Waste(line), Edge[0] + 44, _y, 7.5, _regular, Muted);
            _y += 12;
        }
        _g.DrawLine(new XPen(Rule, 0.5), Margin, _y + 1, PageW - Margin, _y + 1);
        _y += 5;
    }

    /// <summary>
    /// States the waste percent and the pre-waste model quantity, and adds a note when labour is
    /// charged.
    /// </summary>
    private static string Waste(BoqProductLine line) =>
        $"จำนวนรวมเผื่อวัสดุ {Pct(line.WastePct)}% (จากโมเดล {Money(line.Qty)})"
        + (line.LabRate > 0 ? " · ค่าแรงคิดจากจำนวนก่อนเผื่อ" : string.Empty);

    /// <summary>
    /// Draws the three total columns on the current row, skipping any the user hid.
    /// </summary>
    private void Money3(LineMoney m, Typeface face, XColor color)
    {
        if (Shown(6)) TextRight(_g, Money(m.Mat), Edge[6] - 4, _y + 1, 9, face, color);
        if (Shown(7)) TextRight(_g, Money(m.Lab), Edge[7] - 4, _y + 1, 9, face, color);
        if (Shown(8)) TextRight(_g, Money(m.Total), Edge[8] - 4, _y + 1, 9, face, color);
    }

    /// <summary>
    /// Splits a name at spaces into at most two lines that fit the measured width. The second line
    /// is ellipsised if the rest of the name does not fit.
    /// </summary>
    private List<string> Wrap(string text, double width, double size)
    {
        // Greedy fill: words are added while the first line still fits, and the rest goes to a
        // fitted second line.
        if (Width(text, size, _regular) <= width) return [text];
        var words = text.Split(' ');
        var first = string.Empty;
        var i = 0;
        while (i < words.Length && Width((first + " " + words[i]).Trim(), size, _regular) <= width)
            first = (first + " " + words[i++]).Trim();
        // When even the first word is too wide, the whole text becomes one fitted line.
        if (first.Length == 0) return [Fit(text, width, size)];
        return [first, Fit(string.Join(' ', words.Skip(i)), width, size)];
    }

    /// <summary>
    /// Shortens text by characters until it fits the measured width with a trailing ellipsis.
    /// </summary>
    private string Fit(string text, double width, double size)
    {
        // Drops one character at a time until the text plus an ellipsis fits, keeping at least one
        // character. Widths are measured in the regular weight even for text drawn medium.
        if (Width(text, size, _regular) <= width) return text;
        var low = text;
        while (low.Length > 1 && Width(low + "…", size, _regular) > width) low = low[..^1];
        return $"{low.TrimEnd()}…";
    }

    // ── PDF text ──────────────────────────────────────────────────────────────

    /// <summary>Draws left-aligned text whose <paramref name="top"/> is the glyph run's top edge.</summary>
    private void Text(XGraphics gfx, string text, double x, double top, double size, Typeface face, XColor color)
        => Draw(gfx, Format(text, size, face), x, top, color);

    private void TextRight(XGraphics gfx, string text, double right, double top, double size, Typeface face, XColor color)
    {
        // Width includes trailing spaces, so labels that end in a space keep their gap.
        var f = Format(text, size, face);
        Draw(gfx, f, right - f.WidthIncludingTrailingWhitespace, top, color);
    }

    private double Width(string text, double size, Typeface face) => Format(text, size, face).WidthIncludingTrailingWhitespace;

    /// <summary>
    /// The brush and pixels-per-dip only satisfy the constructor; only the measured width and the
    /// outline geometry are used.
    /// </summary>
    private static FormattedText Format(string text, double size, Typeface face)
        => new(text, Th, System.Windows.FlowDirection.LeftToRight, face, size, System.Windows.Media.Brushes.Black, 1);

    /// <summary>
    /// Draws the text as flattened glyph outlines, keeping the geometry's fill rule so that the
    /// counters of holed glyphs stay open.
    /// </summary>
    private static void Draw(XGraphics gfx, FormattedText formatted, double x, double top, XColor color)
    {
        // Builds the outline with its top-left at (x, top), flattened to line segments within 0.02
        // points.
        var geometry = formatted.BuildGeometry(new System.Windows.Point(x, top))
            .GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);

        // Even-odd geometry maps to Alternate and non-zero to Winding, so the holes in glyphs stay
        // open.
        var path = new XGraphicsPath { FillMode = geometry.FillRule == System.Windows.Media.FillRule.EvenOdd
            ? XFillMode.Alternate : XFillMode.Winding };
        foreach (var figure in geometry.Figures)
        {
            var points = new List<XPoint> { new(figure.StartPoint.X, figure.StartPoint.Y) };
            foreach (var segment in figure.Segments)
            {
                // After flattening, figures hold only polyline and line segments, so these two
                // kinds are all that is read.
                if (segment is System.Windows.Media.PolyLineSegment poly)
                    points.AddRange(poly.Points.Select(p => new XPoint(p.X, p.Y)));
                else if (segment is System.Windows.Media.LineSegment line)
                    points.Add(new XPoint(line.Point.X, line.Point.Y));
            }
            // Figures with fewer than three points enclose no area and are skipped.
            if (points.Count > 2)
            {
                path.AddPolygon(points.ToArray());
                path.CloseFigure();
            }
        }
        // All glyph figures are filled in one call with the requested colour.
        gfx.DrawPath(new XSolidBrush(color), path);
    }

    private static string Dotted(string wbs) =>
        wbs.Length == 8 ? $"{wbs[..2]}.{wbs[2..4]}.{wbs[4..6]}.{wbs[6..]}" : wbs;

    /// <summary>
    /// Blank, space-only or dash-only values become an em dash; "  - " prints as "—", anything else
    /// is trimmed.
    /// </summary>
    private static string Or(string value) => value.Trim(['-', '—', ' ']).Length > 0 ? value.Trim() : "—";

    /// <summary>
    /// Two decimals with comma grouping, culture-independent: 1234.5 prints as "1,234.50". Pct
    /// drops trailing zeros, so 7.00 prints as "7".
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00", CultureInfo.InvariantCulture);
    private static string Pct(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// One label/value row of the value summary: the label on the left, the value right-aligned,
    /// and a rule beneath.
    /// </summary>
    private void Pair(string label, string value, bool strong = false)
    {
        // Labels start at x = 482, values end 12 points inside the margin; the strong row is
        // larger and uses the accent colour.
        Text(_g, label, 482, _y, strong ? 12 : 10, strong ? _medium : _regular,
             strong ? Accent : Muted);
        TextRight(_g, value, PageW - Margin - 12, _y, strong ? 13 : 10, _medium, strong ? Accent : Ink);
        _y += strong ? 26 : 22;
        _g.DrawLine(new XPen(Rule, 0.6), 470, _y - 5, PageW - Margin, _y - 5);
    }
}
