// Stand-in for Revit (the host), which can't be had here: command ids of the commands the parts post.
namespace Autodesk.Revit.UI;

public enum PostableCommand { FilledRegion, Print, SpotElevationPickLevel, Toposolid }

public partial class RevitCommandId
{
    private RevitCommandId(PostableCommand command) { Command = command; Name = "ID_" + command.ToString().ToUpperInvariant(); }
    public PostableCommand Command { get; }
    public string Name { get; }
    public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new(postableCommand);
}
