/*
 * Runs a modal export dialog that lets the user pick permit forms, choose between one combined PDF
 * or one file per form, and pick a destination folder. The file-name preview and the export button
 * are rebuilt from the same planning call every time a tick, the layout choice or the folder text
 * changes. On export, each form is filled into a temporary PDF and then copied or merged into the
 * destination. After a successful export a second modal window lists the written paths and can
 * open them or show them in Explorer. The last folder and layout choice are kept in static fields
 * for later calls in the same process.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;
using Obtalix.Pdf;
using Obtalix.Ui.Theme;
using Microsoft.Win32;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Obtalix.Ui;

/// <summary>The save workflow: choose forms + layout + folder, write PDF file(s), then offer to open them.</summary>
internal static class PermitExportWindows
{
    /// <summary>
    /// Set only after a successful export; when non-null it takes priority over the caller's
    /// default folder at the next call.
    /// </summary>
    private static string? _lastFolder;
    private static bool _combine = true;

    public static void Export(Window owner, PermitPdfWriter writer, PermitData data, ProjectInfoValues project,
        string projectCode, string? defaultFolder, FormTemplate current)
    {
        GlassWindow glass = new("ส่งออก PDF", "เลือกเอกสาร · รวมเป็นไฟล์เดียว หรือแยกไฟล์ละเอกสาร",
            "M4 3h10l4 4v6 M4 3v18h8 M14 3v4h4 M7 9h7 M7 12h5 M17.5 14.5a3.5 3.5 0 1 0 .01 0z M16 18l1.2 1.2 2-2.2", 620, 560);
        glass.Window.Owner = owner;

        List<(FormTemplate Form, CheckBox Tick)> ticks = [];
        StackPanel formList = new();
        foreach (FormTemplate form in PermitForms.All)
        {
            // The count of unfilled fields is computed once when the dialog is built and shown in
            // the tick label; it is not refreshed afterwards.
            int missing = FormFill.Missing(FormFill.Plan(form, data, project)).Count;
            CheckBox tick = new()
            {
                Content = form.Code + "  " + form.Title + (missing > 0 ? $"   · เว้นว่าง {missing} ช่อง" : "   · ครบ"),
                IsChecked = form == current || PermitForms.All.Count == 1,
                Margin = new Thickness(0, 0, 0, 8),
            };
            ticks.Add((form, tick));
            formList.Children.Add(tick);
        }

        // Both radios share a group name, so checking one clears the other. That is why only the
        // Checked events are handled below.
        RadioButton combine = new() { Content = "รวมเป็นไฟล์เดียว", GroupName = "permit-export", IsChecked = _combine, Margin = new Thickness(0, 0, 24, 0) };
        RadioButton separate = new() { Content = "แยกไฟล์ละเอกสาร", GroupName = "permit-export", IsChecked = !_combine };
        StackPanel layout = new() { Orientation = Orientation.Horizontal };
        layout.Children.Add(combine);
        layout.Children.Add(separate);

        // Fallback order for the starting folder: remembered folder, then the caller's default,
        // then the user's Documents folder.
        TextBox folder = new() { Text = _lastFolder ?? defaultFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        Button browse = GlassWindow.SecondaryButton("เลือก…");
        browse.Margin = new Thickness(8, 0, 0, 0);
        browse.Click += (_, _) =>
        {
            OpenFolderDialog dialog = new() { Title = "เลือกโฟลเดอร์ที่จะเก็บ PDF" };
            // The dialog's start folder is set only when the typed text is an existing directory,
            // so a half-typed path is ignored.
            if (Directory.Exists(folder.Text))
            {
                dialog.InitialDirectory = folder.Text;
            }

            if (dialog.ShowDialog(glass.Window) == true)
            {
                folder.Text = dialog.FolderName;
            }
        };
        DockPanel folderRow = new();
        DockPanel.SetDock(browse, Dock.Right);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(folder);

        TextBlock names = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Arctic.Brush("Muted") };
        TextBlock note = GlassWindow.Note("ชื่อซ้ำในโฟลเดอร์จะเติม (2) ให้ ไม่เขียนทับ");
        Button go = GlassWindow.PrimaryButton("ส่งออก");

        List<FormTemplate> selectedForms()
            => ticks.Where(t => t.Tick.IsChecked == true).Select(t => t.Form).ToList();

        // Recomputed on every call using the current clock and a fresh folder listing, so preview
        // names and exported names can differ if time passes or the folder changes in between.
        IReadOnlyList<PermitExportFile> plan()
            => PermitExport.Plan(selectedForms(), combine.IsChecked == true, projectCode, DateTime.Now, Existing(folder.Text));

        void Refresh()
        {
            IReadOnlyList<PermitExportFile> files = plan();
            names.Text = files.Count == 0 ? "ยังไม่ได้เลือกเอกสาร" : "จะได้: " + string.Join("  ·  ", files.Select(f => f.FileName));
            go.IsEnabled = files.Count > 0;
            go.Content = files.Count > 1 ? $"ส่งออก {files.Count} ไฟล์" : "ส่งออก";
        }

        foreach ((FormTemplate _, CheckBox tick) in ticks)
        {
            // Click fires on both ticking and unticking, so one handler covers both directions.
            tick.Click += (_, _) => Refresh();
        }

        combine.Checked += (_, _) => Refresh();
        separate.Checked += (_, _) => Refresh();
        // Each keystroke re-lists the typed folder through Existing, so the preview follows the
        // text as it is typed.
        folder.TextChanged += (_, _) => Refresh();

        StackPanel body = new();
        body.Children.Add(GlassWindow.Label("เอกสาร"));
        body.Children.Add(formList);
        body.Children.Add(Parts.Gap(8));
        body.Children.Add(GlassWindow.Label("ไฟล์"));
        body.Children.Add(layout);
        body.Children.Add(Parts.Gap(16));
        body.Children.Add(GlassWindow.Label("โฟลเดอร์"));
        body.Children.Add(folderRow);
        body.Children.Add(Parts.Gap(12));
        body.Children.Add(names);
        glass.Body = body;

        Button cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        // Stays null on cancel or failure, and Done runs only after the modal dialog returns with
        // this set.
        IReadOnlyList<string>? written = null;
        go.Click += (_, _) =>
        {
            // The plan is built again at click time rather than reusing the preview, so names
            // reflect the folder as it is now.
            IReadOnlyList<PermitExportFile> files = plan();
            if (files.Count == 0)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(folder.Text);

                // Each document is written to a scratch folder first, then copied or merged
                // into the chosen folder.
                string scratch = Path.Combine(Path.GetTempPath(), "OBTALIX", "permits", "export-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(scratch);
                List<string> results = [];
                foreach (PermitExportFile file in files)
                {
                    List<string> pdfs = [];
                    foreach (FormTemplate form in file.Forms)
                    {
                        // Files in the temporary folder are named after each form's template file.
                        // A fresh GUID folder per export keeps runs from colliding.
                        string pdf = Path.Combine(scratch, form.TemplateFile);
                        writer.Write(form, FormFill.Plan(form, data, project), pdf);
                        pdfs.Add(pdf);
                    }

                    string destination = Path.Combine(folder.Text, file.FileName);
                    // A single-form file is a plain copy. With overwrite false, an existing
                    // destination raises IOException, which the outer handler reports in the note
                    // instead of replacing the file.
                    if (pdfs.Count == 1)
                    {
                        File.Copy(pdfs[0], destination, overwrite: false);
                    }
                    else
                    {
                        PdfMerge.Merge(pdfs, destination);
                    }

                    results.Add(destination);
                }

                try
                {
                    // Only IOException is ignored here. Other cleanup errors reach the outer
                    // handler even though all files have been written.
                    Directory.Delete(scratch, recursive: true);
                }
                catch (IOException)
                {
                    // A leftover scratch folder is harmless.
                }

                // Layout and folder are remembered only when every file was written, so a failed
                // attempt does not change the next defaults.
                _lastFolder = folder.Text;
                _combine = combine.IsChecked == true;
                written = results;
                glass.Close();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException)
            {
                // The dialog stays open with the error in the footer note, so the user can change
                // the folder or selection and try again.
                Parts.Problem(note, "ส่งออกไม่ได้ — " + ex.Message);
            }
        };
        glass.SetFooter(note, cancel, go);
        // Fills the preview and sets the button state before the window first shows.
        Refresh();
        glass.Window.ShowDialog();

        if (written is not null)
        {
            Done(owner, written);
        }
    }

    /// <summary>Names already in <paramref name="folder"/>, for the (2)/(3) suffixing.</summary>
    private static IEnumerable<string> Existing(string folder)
    {
        try
        {
            // ToList forces enumeration inside the try, so listing errors are caught here.
            // OfType<string> drops null results from GetFileName.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>().ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable folder counts as empty, so planning proceeds without knowing about
            // name clashes.
            return [];
        }
    }

    private static void Done(Window owner, IReadOnlyList<string> files)
    {
        GlassWindow glass = new("ส่งออกแล้ว", files.Count == 1 ? "1 ไฟล์" : $"{files.Count} ไฟล์",
            "M5 12.5l4.5 4.5L19 7.5", 640, 360);
        glass.Window.Owner = owner;
        // Overrides the header icon brush for this window only, through its resource dictionary.
        glass.Window.Resources["Kh.HeaderIcon"] = Arctic.Brush("Success");

        StackPanel body = new();
        body.Children.Add(GlassWindow.Label("ที่อยู่ไฟล์"));
        foreach (string file in files)
        {
            body.Children.Add(new TextBox { Text = file, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        }

        glass.Body = body;
        TextBlock note = GlassWindow.Note(string.Empty);
        Button reveal = GlassWindow.SecondaryButton("เปิดโฟลเดอร์");
        // Explorer's /select switch opens the folder with the first file highlighted. The path is
        // quoted so spaces do not split it.
        reveal.Click += (_, _) => Run(note, "explorer.exe", $"/select,\"{files[0]}\"");
        Button open = GlassWindow.PrimaryButton(files.Count == 1 ? "เปิดไฟล์" : "เปิดไฟล์ทั้งหมด");
        open.Click += (_, _) =>
        {
            foreach (string file in files)
            {
                // Each file is started separately, and any failure is written to the same note
                // while the loop continues with the next file.
                Run(note, file, null);
            }
        };
        glass.SetFooter(note, reveal, open);
        glass.Window.ShowDialog();
    }

    private static void Run(TextBlock note, string target, string? arguments)
    {
        try
        {
            // UseShellExecute lets a document path open in its associated application; without it,
            // Process.Start treats the target as an executable.
            Process.Start(new ProcessStartInfo(target) { Arguments = arguments ?? string.Empty, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            Parts.Problem(note, "เปิดไม่ได้ — " + ex.Message);
        }
    }
}
