namespace Obtalix.Core.Revisions;

/// <summary>
/// One revision as plain data, so the host maps an actual revision onto it.
/// </summary>
public sealed record RevisionInfo(
    string GlobalId,
    int SequenceNumber,
    string Number,
    string Date,
    string Description,
    string IssuedBy,
    bool Issued);
