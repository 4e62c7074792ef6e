using System.Diagnostics;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Times the parts of one model read: each part adds up over every call made under its name, and
/// <see cref="Done"/> hands the totals to <see cref="Report"/>, which the add-in points at its log.
/// </summary>
public sealed class ReaderTiming
{
    /// <summary>Receives the read's name and its parts' totals in milliseconds, in the order first measured.</summary>
    public static Action<string, IReadOnlyDictionary<string, long>>? Report { get; set; }

    private readonly Dictionary<string, long> _parts = [];

    public T Measure<T>(string part, Func<T> work)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            return work();
        }
        finally
        {
            _parts[part] = _parts.GetValueOrDefault(part) + clock.ElapsedMilliseconds;
        }
    }

    public void Done(string read) => Report?.Invoke(read, _parts);
}
