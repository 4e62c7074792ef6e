namespace Obtalix.Core.Counter;

/// <summary>How much a finding weighs: Fail blocks the build.</summary>
public enum IssueSeverity { Info, Warn, Fail }
