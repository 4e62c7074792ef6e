using Autodesk.Revit.DB;
using Obtalix.Core.Wiring;

namespace Obtalix.Revit.Adapter;

/// <summary>One wiring-device element, read: its element id, its point, and its label.</summary>
public sealed record WiringDevice(ElementId Id, Pt At, string Label);
