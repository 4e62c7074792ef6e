/*
 * Opens a colouring dialog for the active view and, through its callbacks, applies or undoes
 * graphic overrides in one or more views. Run checks the document and view, reads the view's
 * elements and the current selection once, lists candidate views, and hands the dialog its
 * callbacks. Colour and Restore each queue work on RevitTask, resolve the chosen views again by
 * global id through Views, and read each view fresh. They then build one ColorizePlan per view,
 * combine the plans, and pass the result to Report. Report either explains that nothing changed or
 * applies the change set with progress and shows a summary window.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Colorizer;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Revit.App.Commands;

public sealed class TypeMarkColorizerCommand : CommandBase
{
    protected override string CommandName => "Graphic Override";

    protected override Result Run(ExternalCommandData commandData)
    {
        UIDocument? uiDocument = commandData.Application.ActiveUIDocument;
        Document? document = uiDocument?.Document;
        // Family documents are refused along with a missing document, so every later step works on
        // a project model.
        if (uiDocument is null || document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        View view = uiDocument.ActiveView;

        // “ไม่มีอะไรเปลี่ยน” must never sound like silence – a view whose kind cannot be
        // overridden, or whose model has no categories, says so instead.
        string? skipped = RevitColorizeReader.WhyNot(view);
        if (skipped is not null)
        {
            Tell(skipped, MessageKind.Info);
            return Result.Cancelled;
        }

        // Ctrl+A only selects within the active view, so the element selection always refers
        // here. Read once: the dialog both colours it and deletes from it on request.
        ICollection<ElementId> selected = uiDocument.Selection.GetElementIds();
        ColorizeView content = Timed("view elements", () => RevitColorizeReader.Read(document, view, selected));
        // Stops only when the view has neither colourable items nor a record of earlier colouring.
        // A view with only a record still opens, so its colours can be restored.
        if (content.Items.Count == 0 && content.Record.Entries.Count == 0)
        {
            Tell($"วิว \"{view.Name}\" ไม่มีชิ้นงานที่ลงสีได้ (ชิ้นงานในหมวด Model)", MessageKind.Info);
            return Result.Cancelled;
        }

        IReadOnlyList<ColorizeViewChoice> choices = Timed("3D views",
            () => RevitColorizeReader.Views(document, view));
        Log.Information(
            "Graphic Override opened on {View}: {Elements} element(s), {Selected} selected, {Record} coloured before, {Views} 3D view(s)",
            view.Name, content.Items.Count, content.Items.Count(i => i.Selected), content.Record.Entries.Count,
            choices.Count(v => v.Is3D));

        // Copied into a list that the apply callback captures, so every later apply uses the
        // selection read here rather than the live selection.
        List<ElementId> selection = [.. selected];
        // Run returns Succeeded after Show. Model changes happen only inside the onApply and
        // onRestore callbacks.
        TypeMarkColorizerDialog.Show(
            choices, content.Items, content.Record, ColorizeSettings.Load(),
            commandData.Application.MainWindowHandle,
            onApply: request => Colour(document, request, selection),
            onRestore: viewIds => Restore(document, viewIds),
            onChoice: ColorizeSettings.Save);

        return Result.Succeeded;
    }

    private void Colour(Document document, ColorizeRequest request, ICollection<ElementId> selection)
    {
        // The work is queued on RevitTask.Current rather than done in the callback, and it
        // receives the UIApplication that Report needs.
        RevitTask.Current.Run(CommandName, application =>
        {
            IReadOnlyList<View>? views = Views(document, request.ViewGlobalIds);
            if (views is null) return;

            List<ColorizePlan> plans = [];
            List<string> viewNames = [];
            foreach (View view in views)
            {
                // Read again, fresh: the document may have moved on since the dialog opened.
                ColorizeView content = RevitColorizeReader.Read(document, view, selection);
                if (content.SolidPattern < 0)
                {
                    // No Solid fill, no colour — say it plainly rather than drawing white fills.
                    Tell("ไฟล์นี้ไม่มีรูปแบบ Solid fill ให้ใช้ลงสี — เพิ่ม Solid fill (Drafting) ใน Manage › Fill Patterns แล้วลองใหม่",
                        MessageKind.Info);
                    // Returning here abandons every view, including plans already built for
                    // earlier views, so no partial change set is applied.
                    return;
                }

                IReadOnlyList<ColorizeTarget> targets =
                    ColorizeTargets.For(content.Items, request.Colours, request.Scope, request.Field);
                plans.Add(ColorizePlanner.Apply(
                    content.GlobalId, content.Name, targets, content.Record, content.Overrides,
                    content.SolidPattern));
                viewNames.Add(content.Name);
            }

            // Combine merges the per-view plans into one plan labelled with the command name,
            // which Report then applies as a single change set.
            Report(application, document, viewNames, ColorizePlanner.Combine(plans, CommandName),
                restoring: false);
        });
    }

    private void Restore(Document document, IReadOnlyList<string> viewIds)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            IReadOnlyList<View>? views = Views(document, viewIds);
            if (views is null) return;

            List<ColorizePlan> plans = [];
            foreach (View view in views)
            {
                // An empty selection is passed because the restore plan is built only from each
                // view's record and current overrides.
                ColorizeView content = RevitColorizeReader.Read(
                    document, view, new List<ElementId>());
                plans.Add(ColorizePlanner.Restore(
                    content.GlobalId, content.Name, content.Record, content.Overrides));
            }

            // Names come from the resolved views, in the order the collector returned them.
            Report(application, document, views.Select(v => v.Name).ToList(),
                ColorizePlanner.Combine(plans, "คืนค่าสีเดิม"), restoring: true);
        });
    }

    /// <summary>The selected views, re-resolved in this transaction. Null when the file or a
    /// view has gone away since the dialog opened.</summary>
    private IReadOnlyList<View>? Views(Document document, IReadOnlyList<string> viewIds)
    {
        if (!document.IsValidObject)
        {
            Tell("ไฟล์ที่เปิดหน้าต่างนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", MessageKind.Info);
            return null;
        }

        // Ordinal comparison, so an id matches only exactly. Duplicate ids collapse in the set and
        // are not counted as missing later.
        HashSet<string> wanted = viewIds.ToHashSet(StringComparer.Ordinal);
        List<View> views = new FilteredElementCollector(document).OfClass(typeof(View))
            .Cast<View>()
            .Where(view => !view.IsTemplate && wanted.Contains(GlobalIds.Of(document, view)))
            .ToList();
        // Fewer matches than distinct ids means at least one chosen view is gone or is now a
        // template. For example, three ids with two found views aborts the whole run.
        if (views.Count < wanted.Count)
        {
            Tell("บางวิวที่เลือกถูกลบไปแล้ว — เปิดคำสั่งใหม่แล้วเลือกวิวอีกครั้ง", MessageKind.Info);
            return null;
        }

        return views;
    }

    private void Report(UIApplication application, Document document,
        IReadOnlyList<string> viewNames, ColorizePlan plan, bool restoring)
    {
        Log.Information(
            "Graphic Override {Action} in {Views} view(s): colour {Colour}, restore {Restore}, left alone {Conflicts}",
            restoring ? "restore" : "apply", viewNames.Count, plan.ToColor, plan.ToRestore,
            plan.Conflicts.Count);

        // A null change set means there is nothing to write. Any detail lines from the plan follow
        // the no-change message, which is never sent on its own silently.
        if (plan.ChangeSet is null)
        {
            IReadOnlyList<string> lines = ColorizeReport.Details(plan, 0);
            Tell(lines.Count == 0 ? "ไม่มีอะไรเปลี่ยน" : "ไม่มีอะไรเปลี่ยน\n\n" + string.Join("\n", lines),
                MessageKind.Info);
            return;
        }

        // The predicate singles out the record-saving operations within the change set for
        // ApplyChangeSetWithProgress.
        ChangeSetResult result = ApplyChangeSetWithProgress(
            application, document, plan.ChangeSet, op => op is SaveColorizeRecordOperation);

        // When ColorizeReport says the record save failed, the detail lines are dropped, leaving
        // the headline and the failure lines.
        IReadOnlyList<string> details = ColorizeReport.RecordFailed(result)
            ? Array.Empty<string>()
            : ColorizeReport.Details(plan, 0);
        MessageWindow.Show(
            Host.MainWindow, CommandBase.KindOf(result), CommandName,
            ColorizeReport.Headline(plan, result, viewNames, restoring),
            null, ChangeSetReport.FailureLines(result), details, Array.Empty<string>());
    }
}
