/*
 * Members refer to nodes by id; TrussModel.Node resolves each to its X, Y point.
 */
namespace Obtalix.Core.Truss;

public sealed record TrussNode(string Id, double X, double Y);

public sealed record TrussMember(string Id, string A, string B, TrussRole Role);
