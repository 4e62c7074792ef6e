/*
 * Holds a code, field name and message for each entry in TrussModel.Issues.
 */
namespace Obtalix.Core.Truss;

public sealed record TrussIssue(string Code, string Field, string Message);
