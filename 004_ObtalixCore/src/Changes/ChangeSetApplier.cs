/*
 * Runs each operation of a change set against a model writer in order, turning each operation
 * record into the matching writer call. It counts the operations that succeed and records one
 * failure for each operation that throws. A failed operation does not stop the run, so later
 * operations still go through. Progress is reported after every operation, whether it failed or
 * not, and cancellation is checked only between operations. Nothing here undoes writes that
 * already succeeded, so the result can describe a partial change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Colorizer;
using Obtalix.Core.Drafting;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Families;
using Obtalix.Core.GridLevels;
using Obtalix.Core.Legends;
using Obtalix.Core.Online;
using Obtalix.Core.ProjectInfo;
using Obtalix.Core.QuickStructure;
using Obtalix.Core.Revisions;
using Obtalix.Core.Setup;
using Obtalix.Core.Sheets;
using Obtalix.Core.Tags;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;
using Obtalix.Core.WallTies;

namespace Obtalix.Core.Changes;

/// <summary>
/// ทำชุดคำสั่งแก้ให้ครบ แล้วรายงานผลตามจริง
/// </summary>
public static class ChangeSetApplier
{
    /// <summary>
    /// Returns how many operations went through and the failures in the order they happened. For
    /// five operations where the third throws, the result has Applied 4 and one failure, and
    /// progress reports 1/5 through 5/5.
    /// </summary>
    public static ChangeSetResult Apply(
        IChangeSet changeSet,
        IModelWriter writer,
        IProgress<ChangeProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Both arguments are checked before anything is written, so a null argument throws without
        // touching the model.
        ArgumentNullException.ThrowIfNull(changeSet);
        ArgumentNullException.ThrowIfNull(writer);

        List<ChangeFailure> failures = [];
        int applied = 0;
        // The count is read once and serves as both the loop bound and the Total in every progress
        // report.
        int count = changeSet.Operations.Count;
        for (int index = 0; index < count; index++)
        {
            // Cancellation is checked before each operation and never inside a writer call. It
            // throws out of Apply, so the caller gets no result object and operations already
            // applied stay in the model.
            cancellationToken.ThrowIfCancellationRequested();
            ChangeOperation operation = changeSet.Operations[index];
            // Any exception from the writer is caught here, including the NotSupportedException
            // that Write raises for an unknown operation type. The loop then moves on to the next
            // operation.
            try
            {
                Write(operation, writer);
                // The counter grows only when Write returns normally, so Applied plus the failure
                // count equals the number of operations processed.
                applied++;
            }
            catch (Exception failure)
            {
                // Only the exception's Message is kept and the exception object itself is dropped,
                // so the reason later shown is whatever text the writer put in the message.
                failures.Add(new ChangeFailure(operation, failure.Message));
            }

            // Progress is reported for failed operations too: Completed counts operations
            // processed rather than succeeded, and Item carries the operation's own description.
            progress?.Report(new ChangeProgress(index + 1, count, operation.Describe()));
        }

        // An empty change set gives Applied 0 and no failures, which ChangeSetResult counts as
        // success.
        return new ChangeSetResult(applied, failures);
    }

    /// <summary>
    /// Maps one operation to exactly one writer method by its runtime type and passes the
    /// operation's fields straight through. It adds no checks of its own, so validation and any
    /// failure come from the writer.
    /// </summary>
    private static void Write(ChangeOperation operation, IModelWriter writer)
    {
        // Cases are tested from top to bottom and the first matching type pattern wins, so if one
        // operation type derived from another, the derived case would have to come first.
        switch (operation)
        {
            case SetParameterOperation c:
                writer.SetParameter(c.GlobalId, c.BuiltInParameter, c.Value);
                break;
            case SaveProjectInfoOperation c:
                writer.SaveProjectInfo(c.Record);
                break;
            case CreateSheetOperation c:
                writer.CreateSheet(c.Number, c.Name, c.TitleblockGlobalId);
                break;
            case PlaceViewOperation c:
                writer.PlaceView(c.SheetNumber, c.ViewGlobalId, c.Frame);
                break;
            case SetViewScaleOperation c:
                writer.SetViewScale(c.ViewGlobalId, c.Scale);
                break;
            case CreateRevisionOperation c:
                writer.CreateRevision(c.Key, c.Date, c.Description, c.IssuedBy);
                break;
            case AddRevisionToSheetOperation c:
                writer.AddRevisionToSheet(c.SheetGlobalId, c.RevisionKey);
                break;
            case MarkRevisionIssuedOperation c:
                writer.MarkRevisionIssued(c.RevisionGlobalId);
                break;
            case CreateTagOperation c:
                writer.CreateTag(c.ViewGlobalId, c.ElementGlobalId, c.Category, c.TagTypeGlobalId);
                break;
            case RemoveManagedElementOperation c:
                writer.RemoveManagedElement(c.ViewGlobalId, c.KhElementId);
                break;
            case CreateWallDimensionOperation c:
                writer.CreateWallDimension(c.ViewGlobalId, c.Targets, c.Start, c.End, c.DimensionTypeGlobalId, c.KhElementId, c.Side);
                break;
            case CreateGridDimensionOperation c:
                writer.CreateGridDimension(c.ViewGlobalId, c.GridGlobalIds, c.Start, c.End, c.DimensionTypeGlobalId, c.KhElementId, c.Side);
                break;
            case CreateLevelOperation c:
                writer.CreateLevel(c.Name, c.ElevationMm);
                break;
            case MoveLevelOperation c:
                writer.MoveLevel(c.LevelGlobalId, c.ElevationMm);
                break;
            case CreateGridOperation c:
                writer.CreateGrid(c.Name, c.Start, c.End);
                break;
            case MoveGridOperation c:
                writer.MoveGrid(c.GridGlobalId, c.Start, c.End);
                break;
            case SetTypeTextOperation c:
                writer.SetTypeText(c.TypeGlobalId, c.ParameterKey, c.Value);
                break;
            case RenameTypeOperation c:
                writer.RenameType(c.TypeGlobalId, c.NewName);
                break;
            case PrepareLegendPageOperation c:
                writer.PrepareLegendPage(c.Key, c.Name, c.Scale);
                break;
            case UseOpenLegendOperation c:
                writer.UseOpenLegend(c.ViewGlobalId, c.OriginX, c.OriginY);
                break;
            case ClearLegendPageOperation c:
                writer.ClearLegendPage(c.ViewGlobalId);
                break;
            case DrawLegendSheetsOperation c:
                writer.DrawLegendSheets(c.PageKey, c.Frames);
                break;
            case ApplyStandardsOperation c:
                writer.ApplyStandards(c.Standards);
                break;
            case EnsureLegendParametersOperation c:
                writer.EnsureLegendParameters(c.Parameters);
                break;
            case DrawLegendLinesOperation c:
                writer.DrawLegendLines(c.PageKey, c.Lines);
                break;
            case PlaceLegendDrawingsOperation c:
                writer.PlaceLegendDrawings(c.PageKey, c.TypeGlobalId, c.ElevationBase, c.PlanCentre, c.WidthMm, c.HeightMm, c.Kind, c.SillMm);
                break;
            case PlaceLegendTextsOperation c:
                writer.PlaceLegendTexts(c.PageKey, c.Texts);
                break;
            case PlaceLegendPictureOperation c:
                writer.PlaceLegendPicture(c.PageKey, c.ImagePath, c.Area);
                break;
            case LoadOnlineFamilyOperation c:
                writer.LoadOnlineFamily(c.Path, c.CatalogId, c.Version);
                break;
            case SetSurfaceOverrideOperation c:
                writer.SetSurfaceOverride(c.ViewGlobalId, c.ElementGlobalId, c.Override);
                break;
            case RemoveWallTiesOperation c:
                writer.RemoveWallTies(c.ElementGlobalIds);
                break;
            case PlaceWallTiesOperation c:
                writer.PlaceWallTies(c.Ties);
                break;
            case PlaceQuickStructureOperation c:
                writer.PlaceQuickStructure(c.Plan);
                break;
            case SaveColorizeRecordOperation c:
                writer.SaveColorizeRecord(c.ViewGlobalId, c.Record);
                break;
            case DrawWiringOperation c:
                writer.DrawWiring(c.ViewGlobalId, c.Pieces, c.LineStyle);
                break;
            case ClearWiringPreviewOperation c:
                writer.ClearWiringPreview(c.ViewGlobalId);
                break;
            case LoadFamilyFileOperation c:
                writer.LoadFamilyFile(c.Path);
                break;
            case CreateMapViewOperation c:
                writer.CreateMapView(c.Name, c.Scale);
                break;
            case ClearLayerOperation c:
                writer.ClearLayer(c.Layer, c.ViewId, c.Sources);
                break;
            case DrawLayerLinesOperation c:
                writer.DrawLayerLines(c.Layer, c.ViewId, c.Source, c.Lines, c.Style, c.Smooth, c.Order);
                break;
            case DrawLayerAreaOperation c:
                writer.DrawLayerArea(c.Layer, c.ViewId, c.Source, c.Loops, c.Fill, c.Edge, c.Order);
                break;
            case PlaceLayerSymbolOperation c:
                writer.PlaceLayerSymbol(c.Layer, c.ViewId, c.Source, c.FamilyName, c.At);
                break;
            case PlaceLayerTextOperation c:
                writer.PlaceLayerText(c.Layer, c.ViewId, c.Source, c.Text, c.At, c.AngleDeg, c.Align, c.Role);
                break;
            case PlaceLayerImageOperation c:
                writer.PlaceLayerImage(c.Layer, c.ViewId, c.Path, c.Centre, c.WidthMm);
                break;
            case ReloadLayerImageOperation c:
                writer.ReloadLayerImage(c.Layer, c.ViewId, c.Path);
                break;
            case ScaleLayerImageOperation c:
                writer.ScaleLayerImage(c.Layer, c.ViewId, c.Centre, c.Factor);
                break;
            case SaveLayerOperation c:
                writer.SaveLayer(c.Layer, c.ViewId, c.Json);
                break;
            case UngroupLayerOperation c:
                writer.UngroupLayer(c.Layer, c.ViewId);
                break;
            case GroupLayerOperation c:
                writer.GroupLayer(c.Layer, c.ViewId, c.Name);
                break;
            case ForgetLayerOperation c:
                writer.ForgetLayer(c.Layer, c.ViewId, c.Keep);
                break;
            case MoveLayerImageOperation c:
                writer.MoveLayerImage(c.Layer, c.ViewId, c.Dx, c.Dy);
                break;
            case SetTrueNorthOperation c:
                writer.SetTrueNorth(c.ViewId, c.AngleDeg);
                break;
            case FrameViewOperation c:
                writer.FrameView(c.ViewId, c.Scale, c.Min, c.Max, c.Crop);
                break;
            // Reached for any operation type that has no case above. The message names the type
            // and becomes that operation's failure reason, so a new operation type needs a case
            // here before Apply can carry it out.
            default:
                throw new NotSupportedException("ยังไม่รองรับคำสั่งชนิด " + operation.GetType().Name);
        }
    }
}
