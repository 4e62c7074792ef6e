/*
 * Pairs a Revit element id with four offsets, all in millimetres, describing a flashing.
 */
using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

public sealed record FlashingProfile(ElementId Id, double InnerMm, double OuterMm,
    double BelowMm, double AboveMm);
