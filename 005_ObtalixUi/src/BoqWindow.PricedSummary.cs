/*
 * Builds the priced bill-of-quantities window: a report-header card for picking the company and
 * entering the estimator, and a money card that turns the model's quantities into totals with
 * editable percentages, VAT and floor area. Shared numeric-cell helpers make text boxes that parse
 * on focus loss or Enter, reject negative or unreadable input, and pass accepted values to a
 * callback. Show loads the model's BOQ and finance and keeps finance and report settings as locals
 * that the nested render functions read and replace. Each edit reassigns a local and rebuilds the
 * affected panel by clearing and recreating its controls.
 */
namespace Obtalix.Ui;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using Obtalix.Core.Engine;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;

/// <summary>
///     The model's bill of quantities, made into money: a priced summary beside a report header
///     that names the company and the estimator.
/// </summary>
public static partial class BoqWindow
{
    private static readonly string?[] Wbs = ["หมวด A: งานโครงสร้าง", "หมวด B: งานสถาปัตยกรรม", "หมวด C: งานระบบ"];

    /// <summary>Invariant-culture number text for the editable cells — never a comma decimal.</summary>
    private static string Num(decimal v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    ///     An editable number cell: lose focus or press Enter and <paramref name="apply" /> gets the reading.
    /// </summary>
    private static TextBox Cell(decimal value, double width, TextAlignment align, Action<decimal> apply) =>
        WithAutomationId(NumberCell(value, width, align, apply), "cell");

    /// <summary>An editable number cell without its stable id — callers may set a more specific AutomationId after creation.</summary>
    private static TextBox NumberCell(decimal value, double width, TextAlignment align, Action<decimal> apply)
    {
        // The cell starts with the invariant, ungrouped form of the value, e.g. 1234.5 shows as
        // "1234.5" and 3.00 as "3".
        var box = new TextBox { Text = Num(value) };
        // Every box made here gets this same accessible name whatever figure it holds; NumbersRow
        // builds its own box when it needs a per-row name.
        AutomationProperties.SetName(box, "ค่าแรง (บาท)");
        // A width of zero or below leaves the box to size itself.
        if (width > 0)
        {
            box.Width = width;
        }

        box.TextAlignment = align;
        // Commit must run after Text is set, because it captures the starting text as the fallback
        // for rejected input.
        Commit(box, apply);
        return box;
    }

    /// <summary>
    /// Shorthand for right-aligned cells; the automation id is still "cell".
    /// </summary>
    private static TextBox Cell(decimal value, double width, Action<decimal> apply) =>
        Cell(value, width, TextAlignment.Right, apply);

    /// <summary>An editable number cell that is <i>not</i> linked to a stable architectural type/surface.</summary>
    private static TextBox ManualCell(decimal value, double width, Action<decimal> apply) =>
        WithAutomationId(NumberCell(value, width, TextAlignment.Right, apply), AutomationIds.BoqManualLinkedCell);

    /// <summary>An editable money cell: stores <i>integer baht</i> (in VAT terms an item total), shows a comma string.</summary>
    private static TextBox Money(decimal baht, double width, Action<decimal> apply) =>
        WithAutomationId(NumberCell(Math.Round(baht), width, TextAlignment.Right, apply), AutomationIds.BoqManualMoneyCell);

    /// <summary>
    /// Generic so the caller keeps the concrete control type, e.g. TextBox, and can create and tag
    /// a control in one expression.
    /// </summary>
    private static T WithAutomationId<T>(T element, string id)
        where T : DependencyObject
    {
        AutomationProperties.SetAutomationId(element, id);
        return element;
    }

    /// <summary>Wire the commit-on-leave and Enter-to-commit behaviour of a numeric cell.</summary>
    private static void Commit(TextBox box, Action<decimal> apply)
    {
        // good holds the last accepted text and is shared by every later Go call through the
        // closure; it starts as whatever text was set before Commit was called.
        var good = box.Text;

        void Go()
        {
            // Commas are removed first, so a typed "1,250.5" reads as 1250.5; a negative number is
            // rejected exactly like unparsable text.
            if (!decimal.TryParse(
                    box.Text.Replace(",", "").Trim(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var v) || v < 0)
            {
                // A rejected reading resets the text to the last good number and marks the cell, but never calls
                // apply, so the stored value keeps its last good number until a valid entry is
                // committed.
                box.Text = good;
                box.Background = Arctic.Brush("Danger");
                box.ToolTip = "ใส่ตัวเลข (0 ขึ้นไป)";
                return;
            }

            // An accepted value clears any earlier error look before the callback runs.
            box.Background = Brushes.Transparent;
            box.ToolTip = null;
            // The fallback is stored in canonical form, so a later rejection restores "1250.5"
            // rather than the "1,250.5" that was typed.
            good = Num(v);
            apply(v);
        }

        // Leaving the box commits. After Enter the box keeps focus, so leaving it later calls Go
        // again and apply can get the same value twice; callbacks must tolerate repeats.
        box.LostKeyboardFocus += (_, _) => Go();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                Go();
                e.Handled = true;
            }

            if (e.Key == Key.Escape)
            {
                // Escape passes on whatever the box currently parses to, if it is 0 or more, and
                // nothing otherwise; unlike Go, it strips no commas and does not change the box's look.
                if (CurrentNumberOrInvalid(box) is { } current && current >= 0)
                {
                    apply(current);
                }

                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Returns null rather than 0 on failure, so a failed parse can be told apart from a typed
    /// zero.
    /// </summary>
    private static decimal? CurrentNumberOrInvalid(TextBox box) =>
        decimal.TryParse(box.Text, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Opens the priced BOQ window for the current model; owner parents both this window and the
    /// warning shown when there is nothing to price.
    /// </summary>
    public static void Show(
        Obtalix.Core.Project.CurrentModel model, ScanResult? result,
        BoqStore boqStore, LibraryStore library, EstimateStore store, FileCompanyLibrary companies,
        Window? owner)
    {
        // Only the board stored under the model schedule's name is priced; when it is missing, a
        // warning appears and no window is built.
        Models.BoqBoard? primary = boqStore.One(ModelBoqSchedule.Name);
        if (primary is null)
        {
            StatusWindow.Show(
                "รายการปริมาณงาน", ["ยังไม่มีรายการใน project นี้"],
                StatusTone.Warning, owner);
            return;
        }

        Obtalix.Core.Estimate.ModelBoq boq = ModelBoqSchedule.From(primary);    // the model's own BOQ, never a file one
        // finance is a local that edits replace through with-expressions; the number rows change
        // only this local, while the VAT toggle also calls store.SaveAndRerender.
        EstimateFinance finance = store.Finance(model);

        // Read from the CAPTURED boundary only — the rows were saved with what was passed here,
        // and re-passing the workbook's regions is what let the table and the screen disagree.
        Boundary boundary = result?.Boundary ?? new Boundary([], [], []);
        var glass = GlassWindow.Of("ปริมาณงาน (BOQ)", owner);
        // Outside a project, a caption banner marks the window as view-only.
        if (!Project.Current.InProject)
        {
            var banner = Obtalix.Ui.Theme.GlassWindow.Banner(
                "กำลังดูฉบับสำหรับดู · ค่าและเงื่อนไขที่แก้ไม่ถูกเก็บ · โปรเจกต์อื่นที่ใช้ไฟล์เดียวกันจะไม่เห็น",
                "Muted");
            glass.AttachCaptionOverlay(banner);
        }

        // A fixed id lets UI automation find this window.
        AutomationProperties.SetAutomationId(glass.Window, "obtalix.boq.window");

        // Both panels are created once and placed in the side column; the render functions clear
        // and refill them, so the layout itself is never rebuilt.
        var money = new StackPanel();
        var reportBox = new StackPanel();

        // Recomputes every figure from boq and the current finance on each call, so a change to
        // finance shows only after this runs again.
        void RenderMoney()
        {
            money.Children.Clear();
            EstimateTotals t = boq.Totals(finance);
            money.Children.Add(new TextBlock { Text = "สรุปมูลค่า", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            Row("รวมค่าวัสดุ", Money(t.Mat));
            Row("รวมค่าแรง", Money(t.Labor));
            // The overhead label takes its base from t.ConsBase: "labor" picks the labour wording,
            // and any other value picks the materials wording.
            NumbersRow("ค่าดำเนินการ (% ของ" + (t.ConsBase == "labor" ? "ค่าแรง" : "ค่าวัสดุ") + ")", finance.ConsPct, v => finance = finance with { ConsPct = v }, Money(t.ConsVal));
            NumbersRow("กำไร (% ของค่าแรง)", finance.ProfPct, v => finance = finance with { ProfPct = v }, Money(t.ProfVal));
            Row("รวมก่อนภาษี", Money(t.Amount), bold: true);
            // The checkbox text shows the stored VAT rate; toggling changes only VatOn.
            var vat = new CheckBox { Content = "ภาษีมูลค่าเพิ่ม " + Pct(finance.VatPct) + "%", IsChecked = finance.VatOn, Margin = new Thickness(0, 6, 0, 6) };
            // A click replaces finance with the new VatOn, asks the store to save and rerender,
            // then rebuilds this panel so the VAT line and grand total follow.
            vat.Click += (_, _) =>
            {
                finance = finance with { VatOn = vat.IsChecked == true };
                store.SaveAndRerender();
                RenderMoney();
            };

            var vatRow = new DockPanel();
            // The amount is added before the checkbox because the last DockPanel child fills the
            // remaining space, leaving the checkbox left of the right-docked figure.
            var vatVal = Right(Money(t.VatVal), false);
            DockPanel.SetDock(vatVal, Dock.Right);
            vatRow.Children.Add(vatVal);
            vatRow.Children.Add(vat);
            money.Children.Add(vatRow);
            money.Children.Add(new Border { Height = 2, Background = Arctic.Brush("Accent"), Margin = new Thickness(0, 6, 0, 6) });
            Row("มูลค่ารวมสุทธิ", Money(t.GrandTotal), bold: true, accent: true);
            // With no floor area, a dash is shown in place of a price per square metre.
            NumbersRow("พื้นที่ใช้สอย (ตร.ม.)", finance.AreaSqm, v => finance = finance with { AreaSqm = v }, t.AreaSqm > 0 ? Money(t.PriceSqm) + " ฿/ตร.ม." : "—");
            money.Children.Add(new TextBlock { Text = "(" + BahtText.Of(t.GrandTotal) + ")", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 8, 0, 0) });
        }

        // Appends a label-and-figure line to the money panel; accent lines, such as the net total,
        // get a larger font and the accent colour on both texts.
        void Row(string label, string value, bool bold = false, bool accent = false)
        {
            var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var shown = new TextBlock
            {
                Text = value, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, FontSize = accent ? 17 : 13,
                Foreground = Arctic.Brush(accent ? "Accent" : "Text")
            };
            // The figure is docked right and added first so that the label, added last, fills the
            // remaining width.
            DockPanel.SetDock(shown, Dock.Right);
            line.Children.Add(shown);
            line.Children.Add(new TextBlock
            {
                Text = label, Foreground = Arctic.Brush(accent ? "Accent" : "Muted"),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center
            });
            money.Children.Add(line);
        }

        // A row with an editable number between its label and its computed result; committing
        // calls apply and then rebuilds the whole money panel, which also replaces this row's box.
        void NumbersRow(string label, decimal value, Action<decimal> apply, string result)
        {
            var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var shown = new TextBlock { Text = result, VerticalAlignment = VerticalAlignment.Center, MinWidth = 90, TextAlignment = TextAlignment.Right };
            DockPanel.SetDock(shown, Dock.Right);
            line.Children.Add(shown);
            // This box does not come from NumberCell, so its accessible name is the row's label
            // and it gets no automation id.
            var box = new TextBox
            {
                Text = value.ToString("0.##", Inv), Width = 64,
                HorizontalContentAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 0, 8, 0)
            };
            AutomationProperties.SetName(box, label);
            Commit(box, v =>
            {
                apply(v);
                RenderMoney();
            });
            // Docked right after the result, the box sits just left of it.
            DockPanel.SetDock(box, Dock.Right);
            line.Children.Add(box);
            line.Children.Add(new TextBlock { Text = label, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            money.Children.Add(line);
        }

        // Rebuilds the report header from settings and the company library on each call, so the
        // list picks up companies added or removed since the last render.
        void RenderReport()
        {
            reportBox.Children.Clear();
            reportBox.Children.Add(new TextBlock { Text = "หัวรายงาน", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            reportBox.Children.Add(new TextBlock { Text = "บริษัท", FontSize = 12, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 4, 0, 3) });
            var row = new DockPanel();
            var manage = GlassWindow.SecondaryButton("คลังบริษัท…", false);
            manage.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(manage, Dock.Right);
            row.Children.Add(manage);
            var pick = new ComboBox();
            AutomationProperties.SetName(pick, "บริษัทบนหัวรายงาน");
            // The empty entry carries a null Tag, which the selection handler turns into no
            // company.
            pick.Items.Add(new ComboBoxItem { Content = "— ไม่ใส่บริษัท —", Tag = null, IsSelected = settings.CompanyId is null });
            foreach (Company c in companies.List())
            {
                pick.Items.Add(new ComboBoxItem { Content = c.NameTh, Tag = c.Id, IsSelected = settings.CompanyId is { } id && c.Id == id });
            }

            // When the stored company id matches no listed company, the combo falls back to the
            // empty entry; this runs before the handler is attached, so the stored id is not
            // overwritten.
            if (pick.SelectedIndex < 0)
            {
                pick.SelectedIndex = 0;
            }

            pick.SelectionChanged += (_, _) =>
            {
                // Any item whose Tag is not a Guid, meaning the empty entry, stores null.
                settings = settings with { CompanyId = (pick.SelectedItem as ComboBoxItem)?.Tag is Guid id ? id : null };
                store.SaveReportSettings(settings);
            };
            row.Children.Add(pick);
            reportBox.Children.Add(row);

            manage.Click += (_, _) =>
            {
                // A null result from the company dialog leaves the stored choice unchanged, though
                // the header is still rebuilt.
                Guid? again = CompanyWindow.Show(companies, settings.CompanyId, glass.Window);
                if (again is { } id)
                {
                    settings = settings with { CompanyId = id };
                    store.SaveReportSettings(settings);
                }

                RenderReport(); // the combo's items are generated once — rebuild so a fresh logo/value lands
            };

            reportBox.Children.Add(new TextBlock { Text = "ผู้ประมาณราคา (ลงชื่อ ผู้จัดทำ)", FontSize = 12, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 10, 0, 3) });
            var entry = new TextBox { Text = settings.Estimator };
            AutomationProperties.SetName(entry, "ผู้ประมาณราคา");
            // Saves on each change to the trimmed text; edits that only add or remove surrounding
            // spaces match the stored name and are skipped.
            entry.TextChanged += (_, _) =>
            {
                if (entry.Text.Trim() == settings.Estimator)
                {
                    return;
                }

                settings = settings with { Estimator = entry.Text.Trim() };
                store.SaveReportSettings(settings);
            };
            reportBox.Children.Add(entry);
        }

        // Redraws every view after a manual line is saved, ending with the money summary.
        void Changed()
        {
            RenderTree();
            Re();
            RenderManual();
            RenderMoney();
        }

        // Opens the line editor with library.Wbs() and library.Costs(); a null result means the
        // edit was dropped, so nothing is saved or redrawn.
        void EditManual(ManualLine line, string heading)
        {
            ManualLine? keep = ManualLineWindow.Show(glass.Window, line, heading, library.Wbs(), library.Costs());
            if (keep is null)
            {
                return;
            }

            store.SaveManualLine(keep);
            Changed();
        }

        // A fixed-width right-hand column with the report card above the money card.
        var side = new StackPanel { Width = 340 };
        side.Children.Add(new Border
        {
            Background = Arctic.Brush("Elevated"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12), Child = reportBox
        });
        side.Children.Add(new Border
        {
            Background = Arctic.Brush("Elevated"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Child = money
        });

        // Re runs before the tree is placed in its scroll viewer.
        Re();
        glass.Body.Add(Wrap(new ScrollViewer
            { Width = 720, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = tree }));
        glass.Body.Add(Wrap(new ScrollViewer { MaxHeight = 660, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = side }));

        // An entitlement hint, when one exists, is added after the two columns as a muted banner.
        if (Entitlements.Hint is { } hint)
        {
            glass.Body.Add(Obtalix.Ui.Theme.GlassWindow.Banner(hint, "Muted"));
        }

        // Both panels are already in the layout, so these first renders fill them before the
        // window is presented.
        RenderReport();
        RenderMoney();
        Obtalix.Ui.Theme.GlassWindow.Present(glass);
    }
}
