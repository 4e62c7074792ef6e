using System;
using System.Collections.Generic;

namespace Obtalix.Ui;

/// <summary>
/// The live handles a running tool has on the scanned model: rescan it
/// (the F6 refresh loop) and, where the caller can resolve categories to
/// ids, select visual objects in it. Both legs of the scan↔visual
/// bidirection use this one seam, so the two rows panels stay in lockstep
/// without either knowing about the other.
/// </summary>
public sealed record ScanHost(
    /// <summary>Name of the scanned model, for the title bar.</summary>
    string ModelName,
    /// <summary>Re-runs the same scan and hands the fresh result to the
    /// callback (called on the UI thread when done).</summary>
    Action<Action<ScanResult>> Rescan,
    /// <summary>Selects the given items in the model and passes an int
    /// result to the callback.</summary>
    Action<IReadOnlyList<string>, Action<int>> SelectInModel,
    /// <summary>Opens the central component library in this workspace,
    /// creating it if absent (F1). Null = unavailable.</summary>
    Func<Obtalix.Core.Estimate.Library.LibraryStore> OpenLibrary = null,
    /// <summary>Shows (and refreshes) the BOQ view docked into this window
    /// (F5); null when this host has no BOQ host of its own.</summary>
    Action OpenBoq = null,
    /// <summary>Per-group client-code counts behind the table's readiness
    /// column (reported against the library sheet); null while that table
    /// isn't open, or when no library exists yet.</summary>
    ClientCodeHost Clients = null,
    /// <summary>Per-element code-match verdicts behind the table's
    /// readiness column (reported against the component library); null
    /// when there's no library yet.</summary>
    ReadinessHost Readiness = null);
