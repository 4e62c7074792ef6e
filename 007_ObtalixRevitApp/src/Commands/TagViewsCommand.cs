using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Changes;
using Obtalix.Core.Sheets;
using Obtalix.Core.Tags;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

// One dialog: check the drawings, pick a type per category, Tag.
[Transaction(TransactionMode.Manual)]
public sealed class TagViewsCommand : CommandBase
{
    protected override string CommandName => "ใส่ tag";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null)
        {
            Tell("เปิดโมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var reader = new RevitTagReader(document);

        // Keyed by GlobalId so the candidates come from the sheet reader's tree,
        // limited to the views that can be tagged.
        var offered = Timed("tag views", () => TagRules.Offerable(reader.Views()).ToDictionary(view => view.GlobalId));
        // Only views that are both in the browser tree and offerable are kept; a view in the tree
        // that cannot be tagged is dropped here.
        var candidates = Timed("browser tree", new RevitSheetReader(document).Views)
            .Where(view => offered.ContainsKey(view.GlobalId)).ToList();
        // With no candidates the dialog is never shown and the command reports Cancelled.
        if (candidates.Count == 0)
        {
            Tell("ไฟล์นี้ยังไม่มีแปลน รูปตัด หรือรูปด้านที่ใส่ tag ได้", MessageKind.Info);
            return Result.Cancelled;
        }

        var categories = Timed("tag types", () => TagCategories.From(reader.TagTypes()));

        // The active view is offered as the current one when it can be tagged,
        // and its name tells the user which one it is.
        var active = commandData.Application.ActiveUIDocument?.ActiveView;
        // A view whose GlobalId cannot be worked out is not offered as current, but its name is
        // still shown.
        string? activeId = active is null ? null : TryGlobalId(document, active);
        var currentView = new CurrentViewChoice(
            activeId is not null && offered.ContainsKey(activeId) ? activeId : null,
            active?.Name ?? "-");

        Serilog.Log.Information("Tag form opened with {Views} view(s); categories available: {Available}",
            candidates.Count,
            string.Join(", ", categories.Where(category => category.Available).Select(category => category.Category)));

        TagDialog.Show(
            candidates,
            categories,
            currentView,
            commandData.Application.MainWindowHandle,
            (viewIds, types) => Tag(
                document,
                viewIds.Select(id => offered[id]).ToList(),
                types));
        return Result.Succeeded;
    }

    private void Tag(Autodesk.Revit.DB.Document document, IReadOnlyList<TagView> views, IReadOnlyDictionary<TagCategory, string> types)
    {
        RevitTask.Current.Run(CommandName, application =>
        {
            // This runs later, outside the command, so the document may
            // already be closed by the time the user clicks Tag.
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", MessageKind.Info);
                return;
            }

            // The views are read again at click time, so the plan reflects the model as it is
            // then, not when the dialog opened.
            var plan = TagPlanner.Plan(new RevitTagReader(document).Contents(views), types);
            Serilog.Log.Information(
                "Tag plan: {Tags} tag(s) in {Views} view(s), {Already} already tagged, {WrongKind} skipped for view kind",
                plan.Operations.Count, plan.ViewsTagged, plan.AlreadyTagged,
                plan.WrongKindOfView.Sum(skip => skip.Count));
            var details = TagReport.Details(plan);

            // Nothing to place: report why and stop.
            if (plan.Operations.Count == 0)
            {
                MessageWindow.Show(Host.MainWindow, MessageKind.Info, CommandName,
                    TagReport.Headline(plan), null, null, details, []);
                return;
            }

            // Applied as one change set with progress; its failures are reported rather than
            // thrown.
            var result = ApplyChangeSetWithProgress(application, document, TagChangeSet.Build(plan));
            // Both kinds of line are kept: what was skipped before asking, and
            // the failures the change set reported.
            MessageWindow.Show(Host.MainWindow, KindOf(result), CommandName,
                TagReport.Headline(plan, result.Failures),
                null, ChangeSetReport.FailureLines(result), details, []);
        });
    }

    /// <summary>
    /// Any failure to get an id means "no current view", never a failed command.
    /// </summary>
    private static string? TryGlobalId(Autodesk.Revit.DB.Document document, Element element)
    {
        try
        {
            return GlobalIds.Of(document, element);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
