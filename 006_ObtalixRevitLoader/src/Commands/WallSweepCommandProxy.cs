/*
 * Declares a manual-transaction Revit command proxy that gives ProxyCommand the full
 * WallSweepCommand type name.
 */
using Autodesk.Revit.Attributes;

namespace Obtalix.Revit.Loader.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class WallSweepCommandProxy : ProxyCommand
{
    protected override string CommandTypeName => "Obtalix.Revit.App.Commands.WallSweepCommand";
}
