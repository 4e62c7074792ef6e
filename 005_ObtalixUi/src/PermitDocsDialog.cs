using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Permits;
using Obtalix.Pdf;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// เอกสารราชการ: the permit data by section — each section's fields, and how many are still blank —
/// exported to the permit forms as PDF, and saved back to the model on OK.
/// </summary>
public static class PermitDocsDialog
{
    /// <returns>The data as edited, or null when the window closes without saving.</returns>
    public static PermitData? Edit(PermitDocsContext context, nint owner)
    {
        var glass = new GlassWindow("เอกสารราชการ", "ข้อมูลสำหรับแบบขออนุญาตก่อสร้าง — กรอกทีละหมวด ส่งออก PDF ได้ทันที",
            "M6 3h9l4 4v14H6z M15 3v4h4 M9 11h7 M9 15h7", 980, 780, owner);
        var data = context.Data;
        var readers = new List<Func<PermitData, PermitData>>();
        var tabs = new TabControl();
        var missing = PermitStatus.MissingBySection(data, context.Project);
        foreach (var section in PermitFields.All.GroupBy(f => f.Section))
        {
            var blank = missing.GetValueOrDefault(section.Key);
            tabs.Items.Add(new TabItem
            {
                Header = section.Key + (blank > 0 ? $" ({blank})" : string.Empty),
                Content = new ScrollViewer
                {
                    Content = PermitInputs.Grid(section, data, context.Project, readers),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4, 10, 4, 4),
                },
            });
        }
        glass.Body = tabs;

        // What is on screen, read back over what came in, so values of no field survive.
        PermitData Read() => readers.Aggregate(data, (current, read) => read(current));

        PermitData? saved = null;
        var note = GlassWindow.Note(context.ProjectCode.Length > 0 ? "รหัสโครงการ " + context.ProjectCode : "ยังไม่มีรหัสโครงการ — ตั้งที่ ข้อมูลโครงการ");
        var export = GlassWindow.SecondaryButton("ส่งออก PDF…");
        export.Click += (_, _) => PermitExportWindows.Export(glass.Window, new PermitPdfWriter(context.AddinDirectory), Read(),
            context.Project, context.ProjectCode, context.DefaultFolder, PermitForms.All[0]);
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", true);
        cancel.Click += (_, _) => glass.Window.Close();
        var save = GlassWindow.PrimaryButton("บันทึก");
        save.Click += (_, _) =>
        {
            saved = Read();
            glass.Window.Close();
        };
        glass.SetFooter(note, [export, cancel, save]);
        glass.Window.ShowDialog();
        return saved;
    }
}
