using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Obtalix.Core.Diagnostics;

namespace Obtalix.Ui;

/// <summary>
/// The app's own windows, as they appear in the diagnostics. A registry that a window leaves the
/// moment it closes. Each entry keeps the types of the Obtalix code that asked its window to show up.
/// </summary>
public static class OurWindows
{
    private static readonly Dictionary<Window, Entry> Open = new();
    private static int _nextId;
    private static long _tick;

    internal static void Register(Window window)
    {
        // A second registration of the same window keeps its first id and creators and adds no
        // further handlers.
        if (Open.ContainsKey(window)) return;

        var entry = new Entry(++_nextId, CreatorTypes(), ++_tick);
        Open[window] = entry;

        // Registration and activation draw from one counter, so comparing LastActive across
        // entries orders windows by recency.
        window.Activated += (_, _) => entry.LastActive = ++_tick;
        // Removal on Closed is what keeps the registry to open windows and lets a closed window be
        // collected.
        window.Closed += (_, _) => Open.Remove(window);
    }

    /// <summary>
    /// The list is copied, so a window closing after the call does not change what the caller
    /// holds.
    /// </summary>
    public static IReadOnlyList<(Window Window, OpenWindow Info)> Snapshot() =>
        Open.Select(pair => (pair.Key, new OpenWindow(
            pair.Value.Id,
            string.IsNullOrWhiteSpace(pair.Key.Title) ? "OBTALIX" : pair.Key.Title,
            pair.Value.CreatorTypes,
            pair.Key.IsActive,
            pair.Value.LastActive))).ToList();

    /// <summary>
    /// Which of the app's types asked for this window. A stack frame whose method is compiler-generated
    /// (a lambda, an iterator) carries the type that wrote it down on the declaring chain — the outermost
    /// types read like the code before the compiler got hold of it, and the ones within the app are
    /// the ones that led the code here. Generic types are written as their definition, without the
    /// arity suffix.
    /// </summary>
    private static IReadOnlyList<string> CreatorTypes()
    {
        var types = new List<string>();
        // Frames 0 and 1 are this method and Register, so the walk starts at whoever called
        // Register; a null frame array counts as no frames.
        foreach (var frame in new StackTrace(2).GetFrames() ?? [])
        {
            var declaring = frame.GetMethod()?.DeclaringType;
            while (declaring?.DeclaringType is not null) declaring = declaring.DeclaringType;

            var name = declaring?.FullName;
            // Frames outside the app, such as WPF or the runtime, are dropped, so an empty list
            // means no Obtalix code was on the stack.
            if (name is null || !name.StartsWith("Obtalix.", StringComparison.Ordinal)) continue;

            var generic = name.IndexOf('`');
            // The arity suffix goes, so "Obtalix.Foo`1" is listed as "Obtalix.Foo".
            if (generic >= 0) name = name[..generic];

            // First occurrence wins, so the list runs from the type nearest the request outward,
            // each once.
            if (!types.Contains(name)) types.Add(name);
        }

        return types;
    }

    private sealed class Entry(int id, IReadOnlyList<string> creatorTypes, long lastActive)
    {
        public int Id { get; } = id;

        public IReadOnlyList<string> CreatorTypes { get; } = creatorTypes;

        public long LastActive { get; set; } = lastActive;
    }
}
