/*
 * Declares the command classes that Revit registers. Each is a sealed subclass of ProxyCommand
 * whose only member returns the full type name of a command in the Obtalix.Revit.App.Commands
 * namespace. When Revit runs one, the inherited Execute passes that string to
 * IsolatedContext.CreateInstance, casts the result to IExternalCommand, forwards commandData,
 * message and elements to it, and returns its Result. The proxies hold no fields, so they share no
 * state and keep nothing between runs. Every class carries Transaction(TransactionMode.Manual),
 * because Revit reads that attribute from the class it invokes, which is the proxy.
 */
using Autodesk.Revit.Attributes;

namespace Obtalix.Revit.Loader.Commands;

// One thin class per command; names mirror the command classes.

#region Architecture

[Transaction(TransactionMode.Manual)]
public sealed class CeilingBorderCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CeilingBorderCommand"; }

/// <summary>
/// The target string is the proxy's class name without the Proxy suffix, prefixed by
/// Obtalix.Revit.App.Commands. For example, CleanupCommandProxy maps to
/// Obtalix.Revit.App.Commands.CleanupCommand. Keeping this rule lets each mapping be checked by
/// eye.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CleanupCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CleanupCommand"; }

/// <summary>
/// The target is a plain string, so the compiler cannot catch a misspelled or renamed
/// DetailLayoutCommand. Nothing in this file checks the name, so a mismatch only surfaces when
/// Execute runs for this proxy.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DetailLayoutCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.DetailLayoutCommand"; }

/// <summary>
/// Revit add-in manifests refer to a command by its full class name. Renaming
/// DetailListCommandProxy would therefore break any manifest entry that names it, while the string
/// can change as long as it still matches the App class.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DetailListCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.DetailListCommand"; }

/// <summary>
/// With TransactionMode.Manual, Revit opens no transaction around Execute. DoorWindowLegendCommand
/// runs inside the proxy's call, so it must start and commit its own transactions for any model
/// change.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DoorWindowLegendCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.DoorWindowLegendCommand"; }

/// <summary>
/// If the object CreateInstance returns for this name is not an IExternalCommand, the cast in
/// ProxyCommand.Execute throws InvalidCastException. The proxy has no try/catch, so that exception
/// leaves Execute.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DrawingDetailCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.DrawingDetailCommand"; }

/// <summary>
/// The message string is passed by ref straight through. Any text ExportCadCommand assigns to it is
/// what Revit sees once the proxy returns.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ExportCadCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ExportCadCommand"; }

/// <summary>
/// The proxy returns the Result from ExportFamilyCommand unchanged, whether it is Succeeded,
/// Cancelled or Failed. It adds no outcome of its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ExportFamilyCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ExportFamilyCommand"; }

/// <summary>
/// CreateInstance is called on every Execute and the proxy keeps no reference to the result. Each
/// run of ExportSheetsCommand therefore works on whatever that call returns, not on an instance
/// held by the proxy.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ExportSheetsCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ExportSheetsCommand"; }

/// <summary>
/// A new command needs only a class shaped like this one: the same attribute, sealed, and
/// overriding only CommandTypeName. ProxyCommand.Execute supplies all the behavior.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class IssueRevisionCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.IssueRevisionCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class OnlineCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.OnlineCommand"; }

/// <summary>
/// The target sits in another namespace, Obtalix.Revit.App.Commands, and is named only by string.
/// This file has no using directive or type reference to it.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class PermitDocsCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.PermitDocsCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class PlanLegendCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.PlanLegendCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class ProjectInfoCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ProjectInfoCommand"; }

/// <summary>
/// CommandTypeName is an expression-bodied property returning a constant, so it is read again on
/// each Execute. It yields the same string every time.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ProjectLibraryCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ProjectLibraryCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class QuickAnnotateCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.QuickAnnotateCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class ReadinessCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ReadinessCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class RecipeCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.RecipeCommand"; }

/// <summary>
/// Sealed stops any further subclass, so this string cannot be overridden below this class. A
/// variant of RoofBorderCommand needs its own proxy class.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class RoofBorderCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.RoofBorderCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class RoofCoveringCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.RoofCoveringCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class RoofPanelCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.RoofPanelCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class ScanModelCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ScanModelCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class SectionProfileCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.SectionProfileCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class SetupCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.SetupCommand"; }

/// <summary>
/// Nothing here enforces unique target strings. Two proxies naming the same class would both run
/// it, each through a separate CreateInstance call.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class SheetOrganizationCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.SheetOrganizationCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class SitePlanCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.SitePlanCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class TagSettingCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.TagSettingCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class TypeMarkColorizerCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.TypeMarkColorizerCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class VicinityMapCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.VicinityMapCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class View3DCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.View3DCommand"; }

/// <summary>
/// This is the last Architecture entry. It follows the same shape as all the others, so the
/// region's order has no effect on behavior.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class WallCorniceCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.WallCorniceCommand"; }

#endregion

#region Structure

/// <summary>
/// #region only groups classes for the editor. Whether a proxy sits under Architecture or Structure
/// has no effect on compilation or on which command runs.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class AssemblyCodeCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.AssemblyCodeCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class AutoNumberingCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.AutoNumberingCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class AutoWiringCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.AutoWiringCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class BeamDetailCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.BeamDetailCommand"; }

/// <summary>
/// The beam rebar proxies here and in the next two classes name three distinct App classes. Revit
/// therefore registers them as three separate commands, even though the proxies share all their
/// code.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class BeamSingleRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.BeamSingleRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class BeamContinuousRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.BeamContinuousRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class BeamCantileverRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.BeamCantileverRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class BendingDetailCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.BendingDetailCommand"; }

/// <summary>
/// The proxy and target names differ only by the Proxy suffix, as in BoqCommandProxy and
/// BoqCommand. Casing must match the App class exactly, because the name is passed as a string.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class BoqCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.BoqCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class ColumnRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ColumnRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class CombinePdfCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CombinePdfCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class ContourCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ContourCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class CopyGridLevelCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CopyGridLevelCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class CostCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CostCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class CounterCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CounterCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class CreateSheetsCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CreateSheetsCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class CutFillCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CutFillCommand"; }

/// <summary>
/// DeleteReinforcementCommand and EditReinforcementCommand each get their own proxy. Merging them
/// would need one target class, because a proxy forwards to exactly one type name.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DeleteReinforcementCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.DeleteReinforcementCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class EditReinforcementCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.EditReinforcementCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class FamilyListCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.FamilyListCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class FeedbackCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.FeedbackCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class FloorSlabCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.FloorSlabCommand"; }

/// <summary>
/// The footing proxies differ only in their target string. Any behavior specific to rectangular or
/// triangular footings lives in the App classes, not here.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class FootingRectangularCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.FootingRectangularCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class FootingTriangularCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.FootingTriangularCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class FootingDetailCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.FootingDetailCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class FootingRebarBarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.FootingRebarBarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class FramingStructureCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.FramingStructureCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class GridDimensionsCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.GridDimensionsCommand"; }

/// <summary>
/// GridLevelCommand, CopyGridLevelCommand and HideGridLevelLinkCommand are separate targets.
/// Changing one of these strings leaves the other two proxies untouched.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class GridLevelCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.GridLevelCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class HideGridLevelLinkCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.HideGridLevelLinkCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class InformationCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.InformationCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class LibraryAssetCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.LibraryAssetCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class PondCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.PondCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class PrecastSlabCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.PrecastSlabCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class QuantityCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.QuantityCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class QuickRoofCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.QuickRoofCommand"; }

/// <summary>
/// The elements argument Revit supplies goes to QuickStructureBarCommand without being read or
/// changed by the proxy.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class QuickStructureBarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.QuickStructureBarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class RebarBomCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.RebarBomCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class RoofStructureBarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.RoofStructureBarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class SlabOnBeamRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.SlabOnBeamRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class SlabOnGroundRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.SlabOnGroundRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class ToppingSlabRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ToppingSlabRebarCommand"; }

/// <summary>
/// CantileverSlabRebarCommand is reached like the other slab rebar targets. The shared base class
/// gives every one the same cast-and-forward path.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CantileverSlabRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.CantileverSlabRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class StairStraightRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.StairStraightRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class StairLandingRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.StairLandingRebarCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class StairSteppedRebarCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.StairSteppedRebarCommand"; }

/// <summary>
/// Errors inside TagViewsCommand are not caught by the proxy. An exception thrown there passes
/// through ProxyCommand.Execute to Revit.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class TagViewsCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.TagViewsCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class ToppingCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.ToppingCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class TrussBuilderCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.TrussBuilderCommand"; }

[Transaction(TransactionMode.Manual)]
public sealed class TrussColumnCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.TrussColumnCommand"; }

/// <summary>
/// This is the final entry. Any class added after it stays in the Structure region until the
/// #endregion that follows.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class UniFormatCommandProxy : ProxyCommand { protected override string CommandTypeName => "Obtalix.Revit.App.Commands.UniFormatCommand"; }

#endregion
