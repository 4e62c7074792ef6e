using Obtalix.Core.WallTies;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>One row of the picked-walls list.</summary>
public sealed record TieWallRow(TieWall Wall, bool HasTies, TieProfile? Profile,
    IReadOnlyList<TieMember>? Planned = null);
