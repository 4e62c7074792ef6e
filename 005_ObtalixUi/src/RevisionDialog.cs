/*
 * Builds the issue-revisions window: a selector listing the choosable revisions followed by a
 * create-new entry, fields for a new revision, a sheet checklist and a mark-issued checkbox. The
 * current RevisionSheetSelection is held in one local variable. Picking a revision rebuilds it,
 * clicking a sheet replaces it with the result of Toggle, and each change redraws the list and the
 * note. The continue button either reports WhyNot, or closes the window and passes the revision
 * id, a draft for a new revision, the selection and the checkbox state to onContinue.
 */
using Obtalix.Core.Revisions;
using Obtalix.Ui.Theme;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Obtalix.Ui;

/// <summary>Issue Revisions — pick the revision to issue <b>against</b>
/// and the sheets to bind it to, then continue to the export.
/// A revision is issued against sheets (Revit's own model): several sheets
/// sharing one revision is the normal case — a batch of changed drawings
/// goes out as one revision, not one revision per sheet.</summary>
public static class RevisionDialog
{
    /// <summary>The create-new entry in the selector: always listed, always
    /// last — wanting another revision is the normal reason to be here.</summary>
    private const string NewRevision = "+ สร้าง revision ใหม่";

    /// <summary>Show the dialog and run <paramref name="onContinue"/> once
    /// the user picks a target and sheets and advances.</summary>
    public static void Show(
        IReadOnlyList<RevisionInfo> choosable,
        IReadOnlyList<RevisionSheet> sheets,
        string? defaultDate,
        string? defaultIssuedBy,
        IntPtr owner,
        Action<string?, RevisionDraft?, RevisionSheetSelection, bool> onContinue)
        => Build(choosable, sheets, defaultDate, defaultIssuedBy, owner, onContinue).Show();

    /// <summary>The framed window, without showing it.</summary>
    internal static Window Build(
        IReadOnlyList<RevisionInfo> choosable,
        IReadOnlyList<RevisionSheet> sheets,
        string? defaultDate,
        string? defaultIssuedBy,
        IntPtr owner,
        Action<string?, RevisionDraft?, RevisionSheetSelection, bool> onContinue)
    {
        ArgumentNullException.ThrowIfNull(onContinue);

        var glass = new GlassWindow("ออกแบบแก้ไข", "เลือก revision ผูกกับชีตที่แก้ แล้วส่งออกพร้อมเลข rev ในชื่อไฟล์",
            "M6 3h8l4 4v14H6z M14 3v4h4 M12 11v6 M9 14h6", 940, 640, owner);

        // Item i below choosable.Count maps to choosable[i], and index Count is the create-new
        // entry. The default is the last existing revision; with 3 revisions the items are 0–3 and
        // 2 is selected, while with none, index 0 is create-new.
        var revisions = new ComboBox
        {
            ItemsSource = choosable.Select(revision => $"{Blank(revision.Number)}  ·  {Blank(revision.Date)}  ·  {revision.Description}")
                .Append(NewRevision).ToList(),
            SelectedIndex = choosable.Count > 0 ? choosable.Count - 1 : 0,
        };
        var date = new TextBox { Text = defaultDate };
        var description = new TextBox();
        var issuedBy = new TextBox { Text = defaultIssuedBy };
        var newFields = new StackPanel();
        newFields.Children.Add(Parts.Field("วันที่", date));
        newFields.Children.Add(Parts.Gap(10));
        newFields.Children.Add(Parts.Field("คำอธิบาย", description));
        newFields.Children.Add(Parts.Gap(10));
        newFields.Children.Add(Parts.Field("ผู้ออก", issuedBy));

        var sheetList = new ListBox { SelectionMode = SelectionMode.Single };
        var markIssued = new CheckBox { Content = "ทำเครื่องหมายว่าออกแล้ว (ล็อก revision) เมื่อส่งออกครบทุกไฟล์", IsChecked = true };

        var left = new StackPanel();
        left.Children.Add(Parts.Field("Revision (ที่ยังไม่ออก)", revisions));
        left.Children.Add(Parts.Gap(20));
        left.Children.Add(GlassWindow.Label("สำหรับ revision ใหม่"));
        left.Children.Add(newFields);
        left.Children.Add(Parts.Gap(20));
        left.Children.Add(markIssued);
        glass.Body = Parts.Columns(left, Parts.ListColumn("ชีตที่จะออกแก้ไข — ชีตที่มี cloud ติ๊กไว้ให้แล้ว", sheetList));

        var note = GlassWindow.Note(string.Empty);
        RevisionSheetSelection? selection = null;

        // Locked rows are shown but disabled. A click replaces the held selection with what Toggle
        // returns for that sheet's GlobalId, then rebuilds every checkbox, so ticks always come
        // from the selection and not from the box itself.
        CheckBox checkBox(RevisionSheetRow row)
        {
            var box = new CheckBox
            {
                Content = Describe(row),
                IsChecked = row.Ticked,
                IsEnabled = !row.Locked,
            };
            box.Click += (_, _) =>
            {
                selection = selection!.Toggle(row.Sheet.GlobalId);
                RenderSheets();
            };
            return box;
        }

        // Resetting the note to muted WhyNot text also clears the problem styling that the
        // continue button may have applied.
        void RenderSheets()
        {
            sheetList.ItemsSource = selection!.Rows.Select(checkBox).ToList();
            note.Text = selection.WhyNot ?? string.Empty;
            note.Foreground = Arctic.Brush("Muted");
        }

        // Returns null both for the create-new entry and for no selection (-1), so either case is
        // treated as creating a new revision.
        string? selectedRevision() => revisions.SelectedIndex < 0 || revisions.SelectedIndex >= choosable.Count
            ? null : choosable[revisions.SelectedIndex].GlobalId;

        // Choosing another revision rebuilds the selection from scratch for that id, so any ticks
        // made for the previous choice are dropped; the new-revision fields are dimmed and
        // disabled unless create-new is chosen.
        void RecomputeSelection()
        {
            var id = selectedRevision();
            newFields.IsEnabled = id == null;
            newFields.Opacity = id == null ? 1 : 0.55;
            selection = RevisionSheetSelection.For(id, sheets);
            RenderSheets();
        }

        revisions.SelectionChanged += (_, _) => RecomputeSelection();

        var next = GlassWindow.PrimaryButton("ต่อไป: ส่งออก…");
        next.Click += (_, _) =>
        {
            if (!selection!.CanContinue)
            {
                Parts.Problem(note, selection.WhyNot ?? string.Empty);
                return;
            }

            var id = selectedRevision();
            // A draft is built only for a new revision, from trimmed field text; for an existing
            // revision the id alone is passed and the fields are ignored.
            var draft = id == null
                ? new RevisionDraft(date.Text.Trim(), description.Text.Trim(), issuedBy.Text.Trim())
                : null;
            // The window closes before onContinue runs, so the export step starts with this dialog
            // already gone.
            glass.Close();
            onContinue(id, draft, selection, markIssued.IsChecked == true);
        };

        glass.SetFooter(note, next);
        // This must run before the window is returned, because the click handlers dereference
        // selection with the null-forgiving operator.
        RecomputeSelection();
        return glass.Window;
    }

    /// <summary>
    /// The cloud count takes precedence over the locked label; a row with CloudCount 2 reads
    /// "number  name  —  cloud 2" even when it is locked.
    /// </summary>
    private static string Describe(RevisionSheetRow row)
    {
        var label = row.Sheet.Number + "  " + row.Sheet.Name;
        if (row.CloudCount > 0)
        {
            return label + $"  —  cloud {row.CloudCount}";
        }

        return row.Locked ? label + "  —  ผูกไว้แล้ว" : label;
    }

    /// <summary>
    /// Shows a dash for a null or whitespace number or date, so every item keeps its three
    /// separated parts.
    /// </summary>
    private static string Blank(string? value) => string.IsNullOrWhiteSpace(value) ? "–" : value;
}
