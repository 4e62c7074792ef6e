using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Colorizer;

/// <summary>Keeps the view's colorizer record, so its colours can be restored later.</summary>
public sealed record SaveColorizeRecordOperation(string ViewGlobalId, string ViewName, ColorizeRecord Record) : ChangeOperation
{
    public override string Describe() => "บันทึกสีของวิว " + ViewName;
}
