/*
 * Names a course node, its title and its nested child nodes.
 */
namespace Obtalix.Core.Online;

public sealed record CourseDoc(string Id, string Title, IReadOnlyList<CourseDoc> Children);
