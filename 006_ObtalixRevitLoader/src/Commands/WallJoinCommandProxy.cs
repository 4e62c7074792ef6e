/*
 * Declares a Revit command proxy that passes the WallJoinCommand type name to ProxyCommand; with
 * manual transaction mode, Revit opens no transaction itself.
 */
using Autodesk.Revit.Attributes;

namespace Obtalix.Revit.Loader.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class WallJoinCommandProxy : ProxyCommand
{
    protected override string CommandTypeName => "Obtalix.Revit.App.Commands.WallJoinCommand";
}
