/*
 * Bundles the floor slab settings into one immutable positional record that compares by value.
 */
using Microsoft.Win32;
using System.Windows;

namespace Obtalix.Ui;

public sealed record FloorSlabSettings(
    int FloorType,
    Obtalix.Core.FloorSlab.SlabTopFrom TopFrom,
    double DropMm,
    Obtalix.Core.FloorSlab.SlabEdge Edge,
    int TagType,
    bool Analytical,
    double ReachMm);
