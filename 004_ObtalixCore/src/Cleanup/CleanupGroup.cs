namespace Obtalix.Core.Cleanup;

/// <summary>What kind of thing a cleanup item is; views sort before schedules/legends.</summary>
public enum CleanupGroup
{
    View,
    ScheduleLegend,
    Template,
    Filter,
    Purge,
}
