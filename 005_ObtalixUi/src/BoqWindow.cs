/*
 * Build assembles a window from the stores, host, scan result and owner handle; it is then shown
 * non-modally and returned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;

namespace Obtalix.Ui;

public static partial class BoqWindow
{
    /// <summary>
    /// Static, so every window opened here shares one value; null until assigned.
    /// </summary>
    private static double? KeptNavWidth;

    public static Window Show(EstimateStore store, LibraryStore library, BoqHost host, ScanResult scan, nint owner)
    {
        var window = Build(store, library, host, scan, owner);
        // Show returns at once, unlike ShowDialog, so the caller gets the live window.
        window.Show();
        return window;
    }
}
