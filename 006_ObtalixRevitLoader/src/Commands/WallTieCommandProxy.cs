/*
 * Declares a manual-transaction Revit command proxy that gives ProxyCommand the full
 * WallTieCommand type name.
 */
using Autodesk.Revit.Attributes;

namespace Obtalix.Revit.Loader.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class WallTieCommandProxy : ProxyCommand
{
    protected override string CommandTypeName => "Obtalix.Revit.App.Commands.WallTieCommand";
}
