/*
 * Builds the export window for a list of sheets: a checkbox per sheet, a base file name, PDF
 * options with a choice of PDF engine, optional DWG with a setup name, and a live preview of the
 * planned file names. Every input change calls UpdatePreview, which reads the same Request
 * snapshot that the export button later validates. After validation, export asks for a folder and
 * stores that folder and the PDF engine in static fields for later windows. It then closes the
 * window and passes the request, setup and folder to the caller. A header dropdown swaps the same
 * window between this sheet form and PdfSetView.
 */
using Obtalix.Core.Export;
using Obtalix.Ui.Theme;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Obtalix.Ui;

/// <summary>
/// หน้าต่างเลือกแผ่น → ส่งออก · dwgSetups คือชื่อ export setup ในไฟล์โมเดล
/// หน้าต่างเลือกแผ่น รวม PDF อยู่ในหน้าเดียว
/// </summary>
public static class ExportDialog
{
    /// <summary>
    /// First entry of the DWG setup list; choosing it makes the callback receive null instead of
    /// this text, so it must not match a real setup name.
    /// </summary>
    private const string StandardDwgSetup = "(ค่ามาตรฐานของ Revit)";

    /// <summary>ชื่อโหมดเลือกชีตในสวิตช์</summary>
    private const string SheetsMode = "ส่งออกจากชีต";

    /// <summary>จำโฟลเดอร์ปลายทางของครั้งก่อน</summary>
    private static string? _lastFolder;

    /// <summary>ชื่อตัวเลือกตัวสร้าง PDF ในรายการ</summary>
    private const string MicrosoftEngine = "Microsoft Print to PDF (แนะนำ · สระไทยถูกตำแหน่ง)";
    /// <summary>
    /// Also the only and default entry when Microsoft Print to PDF is unavailable; Request maps
    /// anything other than MicrosoftEngine to PdfEngine.RevitExport.
    /// </summary>
    private const string RevitEngine = "Revit (กระดาษได้ทุกขนาด)";

    /// <summary>ครั้งก่อนเลือกตัวไหน — เปิดรอบถัด ๆ ไปเป็นตัวเดิม</summary>
    private static PdfEngine _lastEngine;

    /// <summary>onExport รับคำขอ ชื่อ dwg-setup (null = ค่ามาตรฐาน) และโฟลเดอร์ปลายทาง · revision = ส่งออกแบบแก้ไข ติ๊กชีตของรอบนั้นไว้ก่อน</summary>
    public static void Show(IReadOnlyList<ExportSheet> sheets, IReadOnlyList<string> dwgSetups,
        string defaultBaseName, nint owner, Action<ExportRequest, string?, string> onExport,
        RevisionExport? revision = null, bool microsoftPdf = true, bool offerDwg = false,
        bool startInHistory = false)
        => Build(sheets, dwgSetups, defaultBaseName, owner, onExport, revision, microsoftPdf, offerDwg, startInHistory).Show();

    /// <summary>
    /// หน้าต่าง Export PDF พร้อมสวิตช์สลับโหมดที่หัวหน้าต่าง:
    /// "ส่งออกจากชีต" = รายการชีต+ตัวเลือก · "ไฟล์ PDF ที่ Export แล้ว" = PdfSetView ใน
    /// หน้าต่างเดียวกัน
    /// </summary>
    internal static System.Windows.Window Build(IReadOnlyList<ExportSheet> sheets,
        IReadOnlyList<string> dwgSetups, string defaultBaseName, nint owner,
        Action<ExportRequest, string?, string> onExport, RevisionExport? revision = null,
        bool microsoftPdf = true, bool offerDwg = false, bool startInHistory = false)
    {
        // Checked here so a null callback fails when the window is built, not on the first export
        // click.
        ArgumentNullException.ThrowIfNull(onExport);
        // Kept in a local because UseSheets puts it back after the history view has changed the
        // subtitle.
        string sheetsSubtitle = offerDwg
            ? "เลือกชีต แล้วส่งออกเป็น PDF และ/หรือ DWG · ชื่อไฟล์ตั้งให้อัตโนมัติ ไม่เขียนทับไฟล์เดิม"
            : "เลือกชีต แล้วส่งออกเป็น PDF · ชื่อไฟล์ตั้งให้อัตโนมัติ ไม่เขียนทับไฟล์เดิม · DWG ใช้ปุ่ม Export CAD";

        // The title prefers the revision, then startInHistory; the window is 720 tall instead of
        // 640 when the DWG controls are added.
        var glass = new GlassWindow(
            revision != null ? "ส่งออกแบบแก้ไข Rev " + revision.Number : startInHistory ? "Combine PDF" : "Export PDF",
            sheetsSubtitle,
            "M12 15V3 M8 7l4-4 4 4 M4 13v7h16v-7", 940, offerDwg ? 720 : 640, owner, false);

        // Each checkbox carries its ExportSheet in Tag for Request to cast back; with a null
        // revision the comparison with true leaves every box unticked.
        var boxes = sheets.Select(sheet => new CheckBox
        {
            Content = string.IsNullOrWhiteSpace(sheet.RevisionNumber)
                ? sheet.Number + "  " + sheet.Name
                : $"{sheet.Number}  {sheet.Name}  (Rev {sheet.RevisionNumber})",
            Tag = sheet,
            IsChecked = revision?.SheetGlobalIds.Contains(sheet.GlobalId) == true,
        }).ToList();
        var list = new ListBox { ItemsSource = boxes, SelectionMode = System.Windows.Controls.SelectionMode.Single };
        var all = new CheckBox { Content = "เลือกทุกแผ่น", Margin = new Thickness(0, 0, 0, 8) };
        var baseName = new TextBox { Text = defaultBaseName };
        // Added to the layout only when offerDwg; otherwise it stays hidden and ticked, so every
        // request asks for PDF.
        var pdf = new CheckBox { Content = "PDF", IsChecked = true, FontWeight = System.Windows.FontWeights.Medium };
        var combine = new RadioButton { Content = "รวมเป็นไฟล์เดียว", IsChecked = true, GroupName = "pdf", Margin = new Thickness(28, 8, 0, 0) };
        var separate = new RadioButton { Content = "แยกไฟล์ละแผ่น", GroupName = "pdf", Margin = new Thickness(28, 6, 0, 0) };
        // ค่าเริ่มเป็นตัวที่เลือกครั้งก่อน เมื่อเครื่องมี Microsoft Print to PDF
        var engine = new ComboBox
        {
            ItemsSource = microsoftPdf ? new[] { MicrosoftEngine, RevitEngine } : new[] { RevitEngine },
            Margin = new Thickness(28, 0, 0, 0),
        };
        // Microsoft is preselected only if it is offered and was the engine used last; in every
        // other case Revit is preselected.
        engine.SelectedItem = microsoftPdf && _lastEngine == PdfEngine.MicrosoftPrintToPdf ? MicrosoftEngine : RevitEngine;
        engine.ToolTip = microsoftPdf
            ? "Microsoft Print to PDF มีกระดาษถึง A3 — ชีตที่ใหญ่กว่าจะใช้ Revit ให้เอง และบอกในรายงานผล"
            : "เครื่องนี้ไม่มี Microsoft Print to PDF (เปิดได้ที่ Windows Features)";
        var engineLabel = GlassWindow.Label("ตัวสร้าง PDF");
        engineLabel.Margin = new Thickness(28, 10, 0, 4);
        // Shown only when offerDwg, so without it every request has Dwg false.
        var dwg = new CheckBox { Content = "DWG (ไฟล์ละแผ่นเสมอ)", FontWeight = System.Windows.FontWeights.Medium };
        // Index 1 is the first setup from the model when any exist; with none, index 0 selects the
        // standard entry.
        var setup = new ComboBox
        {
            ItemsSource = new[] { StandardDwgSetup }.Concat(dwgSetups).ToList(),
            SelectedIndex = dwgSetups.Count > 0 ? 1 : 0,
        };
        var preview = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        var note = GlassWindow.Note(offerDwg ? "เลือกโฟลเดอร์หลังกดส่งออก · DWG ได้ไฟล์ .pcp และ .tif ของ Revit มาด้วย อย่าลบ .tif" : "เลือกโฟลเดอร์หลังกดส่งออก");
        var export = GlassWindow.PrimaryButton("ส่งออก…");

        // Builds a fresh request from the current control state on each call; sheets come in list
        // order, and only ticked ones are included.
        ExportRequest Request() => new(
            boxes.Where(box => box.IsChecked == true).Select(box => (ExportSheet)box.Tag!).ToList(),
            baseName.Text,
            pdf.IsChecked == true,
            combine.IsChecked == true,
            dwg.IsChecked == true,
            revision?.Number,
            (engine.SelectedItem as string) == MicrosoftEngine
                ? PdfEngine.MicrosoftPrintToPdf
                : PdfEngine.RevitExport);

        void UpdatePreview()
        {
            // Combine, separate and engine options follow the PDF box, and the setup list follows
            // the DWG box.
            combine.IsEnabled = separate.IsEnabled = engine.IsEnabled = pdf.IsChecked == true;
            setup.IsEnabled = dwg.IsChecked == true;
            var request = Request();
            if (!ExportNaming.IsUsable(request.BaseName))
            {
                preview.Text = "ใส่ชื่อไฟล์ก่อน";
                return;
            }
            // Planned with an empty array because the folder is chosen only after export is
            // pressed.
            var names = ExportPlanner.Plan(request, Array.Empty<string>()).Select(job => job.FileName).ToList();
            // For example, 11 planned names show the first 8 lines and then "… อีก 3 ไฟล์".
            preview.Text = names.Count == 0 ? "ยังไม่ได้เลือกแผ่นหรือชนิดไฟล์"
                : names.Count <= 8 ? string.Join("\n", names)
                : string.Join("\n", names.Take(8)) + $"\n… อีก {names.Count - 8} ไฟล์";
        }

        // Sets every sheet box to the state of the select-all box, then refreshes the preview
        // once, because setting IsChecked from code does not raise the boxes' own Click handlers.
        all.Click += (_, _) =>
        {
            foreach (var box in boxes)
                box.IsChecked = all.IsChecked == true;
            UpdatePreview();
        };
        foreach (var box in boxes)
            box.Click += (_, _) => UpdatePreview();
        baseName.TextChanged += (_, _) => UpdatePreview();
        pdf.Click += (_, _) => UpdatePreview();
        dwg.Click += (_, _) => UpdatePreview();
        // Only Checked is handled: the radios share a group, so switching either way checks one of
        // them and refreshes the preview.
        combine.Checked += (_, _) => UpdatePreview();
        separate.Checked += (_, _) => UpdatePreview();

        // ซ้าย: รายชีต · ขวา: ตัวเลือก + ชื่อไฟล์ที่จะได้
        var sheetsLabel = GlassWindow.Label("ชีตในไฟล์");
        DockPanel.SetDock(sheetsLabel, Dock.Top);
        DockPanel.SetDock(all, Dock.Top);
        // As the last child, the list fills the height left under the label and the select-all
        // box.
        var sheetsList = new DockPanel { Children = { sheetsLabel, all, list } };

        var settings = new StackPanel
        {
            Children =
            {
                Parts.Field("ชื่อไฟล์ (แก้ได้)", baseName),
                Parts.Gap(18),
            },
        };
        if (offerDwg)
        {
            settings.Children.Add(pdf);
        }
        else
        {
            settings.Children.Add(GlassWindow.Label("PDF"));
            // Without the PDF checkbox there is nothing to indent under, so the 28-pixel left
            // margins are removed.
            combine.Margin = new Thickness(0, 2, 0, 0);
            separate.Margin = new Thickness(0, 6, 0, 0);
            engineLabel.Margin = new Thickness(0, 12, 0, 4);
            engine.Margin = new Thickness(0);
        }
        settings.Children.Add(combine);
        settings.Children.Add(separate);
        settings.Children.Add(engineLabel);
        settings.Children.Add(engine);
        if (offerDwg)
        {
            settings.Children.Add(Parts.Gap(16));
            settings.Children.Add(dwg);
            settings.Children.Add(Parts.Gap(8));
            settings.Children.Add(Parts.Field("DWG export setup", setup));
        }
        settings.Children.Add(Parts.Gap(18));
        settings.Children.Add(GlassWindow.Label("ไฟล์ที่จะได้"));

        // Docking settings at the top lets the preview card, the last child, fill the rest of the
        // column.
        DockPanel.SetDock(settings, Dock.Top);
        var optionsColumn = new DockPanel
        {
            Children =
            {
                settings,
                Parts.Card(new ScrollViewer { Content = preview, Padding = new Thickness(6, 2, 6, 2), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }),
            },
        };
        var sheetsBody = Parts.Columns(sheetsList, optionsColumn, 1, 1);

        export.Click += (_, _) =>
        {
            var request = Request();
            // The checks run in order and only the first failure is reported; with no sheets and
            // no file type, only the sheets message appears.
            string? problem = request.Sheets.Count == 0 ? "ยังไม่ได้เลือกแผ่น — ติ๊กอย่างน้อยหนึ่งแผ่นจากรายการทางซ้าย"
                : !request.Pdf && !request.Dwg ? "ยังไม่ได้เลือกชนิดไฟล์ — ติ๊ก PDF หรือ DWG อย่างน้อยหนึ่งอย่าง"
                : !ExportNaming.IsUsable(request.BaseName) ? "ชื่อไฟล์ว่างอยู่ — ใส่ชื่อก่อนส่งออก"
                : null;
            if (problem != null)
            {
                Parts.Problem(note, problem);
                return;
            }
            var folderDialog = new OpenFolderDialog { Title = "เลือกโฟลเดอร์ที่จะเก็บไฟล์" };
            // The remembered folder is used only if it still exists.
            if (_lastFolder != null && System.IO.Directory.Exists(_lastFolder))
                folderDialog.InitialDirectory = _lastFolder;
            // Cancelling the folder dialog keeps the window open and leaves the remembered folder
            // and engine unchanged.
            if (folderDialog.ShowDialog(glass.Window) != true)
                return;
            _lastFolder = folderDialog.FolderName;
            _lastEngine = request.PdfEngine;
            // Null when DWG is off or the standard entry is picked; otherwise the chosen setup
            // name.
            string? dwgSetup = request.Dwg && (setup.SelectedItem as string) is { } picked && picked != StandardDwgSetup
                ? picked
                : null;
            // The window closes before the callback runs.
            glass.Close();
            onExport(request, dwgSetup, folderDialog.FolderName);
        };

        // โหมดไฟล์ PDF ที่ส่งออกแล้ว ใช้หน้าต่างเดียวกัน สลับด้วยตัวเลือกบนหัวหน้าต่าง
        var history = new PdfSetView(glass, owner);
        // Sheet mode is offered only when there are sheets; otherwise the dropdown holds only the
        // history mode.
        var modes = sheets.Count > 0 ? new[] { SheetsMode, PdfSetView.ModeName } : new[] { PdfSetView.ModeName };
        var mode = Kit.Dropdown(modes, startInHistory ? PdfSetView.ModeName : null, 170);
        // Restores subtitle, body and footer, since the history view replaces them on the shared
        // window.
        void UseSheets()
        {
            glass.SetSubtitle(sheetsSubtitle);
            glass.Body = sheetsBody;
            glass.SetFooter(note, export);
        }

        mode.SelectionChanged += (_, _) =>
        {
            if ((mode.SelectedItem as string) == SheetsMode)
            {
                // History is told to leave before the sheet form takes the window back.
                history.Leave();
                UseSheets();
            }
            else
                history.Show();
        };

        glass.SetHeaderTool(mode);
        // Runs once before showing so the preview and the enabled state match the preticked
        // revision sheets.
        UpdatePreview();
        // Opens on the sheet form only when there are sheets and history was not requested.
        if (sheets.Count > 0 && !startInHistory)
            UseSheets();
        else
            history.Show();
        return glass.Window;
    }
}
