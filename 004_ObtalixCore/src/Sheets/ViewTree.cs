namespace Obtalix.Core.Sheets;

/// <summary>
/// One folder in the sheet dialog's tree: discipline folders at the top
/// (สถาปัตย์ 01, โครงสร้าง 02, ...), then the type folder (Plans, Elevations, ...),
/// and more below when views carry their own folder paths.
/// </summary>
/// <remarks>
/// Shows the whole structure, so the user can work a folder at a time and tick or
/// untick the views inside — including folders that hold no views of their own.
/// </remarks>
public sealed class ViewFolderNode
{
    private readonly List<ViewFolderNode> _folders = [];
    private readonly List<ViewCandidate> _views = [];

    internal ViewFolderNode(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public IReadOnlyList<ViewFolderNode> Folders => _folders;

    public IReadOnlyList<ViewCandidate> Views => _views;

    internal void Sort(bool root)
    {
        _folders.Sort((left, right) => Compare(left, right, root));
        // Views in a folder are ordered by name under the current culture, so the order can differ
        // between machines with different cultures.
        _views.Sort((left, right) => StringComparer.CurrentCulture.Compare(left.Name, right.Name));

        foreach (var folder in _folders)
        {
            folder.Sort(root: false);
        }
    }

    // At the top, folders whose views carry a discipline come before those that don't.
    // Below, folders follow the lowest type order among their views, and names break
    // any tie so the same document always yields the same tree.
    internal static int Compare(ViewFolderNode left, ViewFolderNode right, bool root)
    {
        // Only the top level ranks by discipline; every lower level ranks by type order, since
        // Sort passes root false to all children.
        var rank = root
            ? left.DisciplineRank().CompareTo(right.DisciplineRank())
            : left.TypeRank().CompareTo(right.TypeRank());

        return rank != 0
            ? rank
            : StringComparer.CurrentCulture.Compare(left.Name, right.Name);
    }

    /// <summary>
    /// Counts views in nested folders too, so a folder whose only views sit deeper still ranks as
    /// having a discipline.
    /// </summary>
    private int DisciplineRank() => AllViews().Any(view => view.HasDiscipline) ? 0 : 1;

    /// <summary>
    /// A folder with no views anywhere beneath it ranks last, as int.MaxValue.
    /// </summary>
    private int TypeRank() => AllViews().Select(view => view.TypeOrder).DefaultIfEmpty(int.MaxValue).Min();

    public IReadOnlyList<ViewCandidate> AllViews()
    {
        var views = new List<ViewCandidate>(_views);

        foreach (var folder in _folders)
        {
            views.AddRange(folder.AllViews());
        }

        return views;
    }

    internal ViewFolderNode Folder(string name)
    {
        // Folder names match exactly and case-sensitively, so "Plans" and "plans" become two
        // sibling folders.
        var existing = _folders.FirstOrDefault(folder => folder.Name == name);

        if (existing is not null)
        {
            return existing;
        }

        var created = new ViewFolderNode(name);
        _folders.Add(created);
        return created;
    }

    internal void Add(ViewCandidate view) => _views.Add(view);
}

public static class ViewTree
{
    /// <summary>
    /// The folders the views fall in, as a tree rooted at the discipline folders.
    /// Views with no folder path belong on no folder node (see <see cref="LooseViews"/>).
    /// </summary>
    public static IReadOnlyList<ViewFolderNode> Build(IEnumerable<ViewCandidate> views)
    {
        ArgumentNullException.ThrowIfNull(views);

        var roots = new List<ViewFolderNode>();

        foreach (var view in views)
        {
            // Views with no folder path are left off the tree here; LooseViews returns exactly
            // those.
            if (view.FolderPath.Count == 0)
            {
                continue;
            }

            var node = Root(roots, view.FolderPath[0]);

            for (var i = 1; i < view.FolderPath.Count; i++)
            {
                node = node.Folder(view.FolderPath[i]);
            }

            node.Add(view);
        }

        // Roots are ranked with root true, but their children are then sorted with root false,
        // matching the rule that discipline ranking applies only at the top.
        roots.Sort((left, right) => ViewFolderNode.Compare(left, right, root: true));

        foreach (var folder in roots)
        {
            folder.Sort(root: false);
        }

        return roots;
    }

    /// <summary>Candidates collected on no folder — off the tree, listed flat.</summary>
    public static IReadOnlyList<ViewCandidate> LooseViews(IEnumerable<ViewCandidate> views)
    {
        ArgumentNullException.ThrowIfNull(views);

        return views.Where(view => view.FolderPath.Count == 0).ToList();
    }

    private static ViewFolderNode Root(List<ViewFolderNode> roots, string name)
    {
        var existing = roots.FirstOrDefault(folder => folder.Name == name);

        if (existing is not null)
        {
            return existing;
        }

        var created = new ViewFolderNode(name);
        roots.Add(created);
        return created;
    }
}
