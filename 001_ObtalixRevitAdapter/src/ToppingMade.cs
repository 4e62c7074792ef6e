using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// topping ที่ลงไปแล้ว: พื้น instance, จำนวนขอบ และหมายเหตุ
/// </summary>
public sealed record ToppingMade(ElementId Floor, int Edges, string Note);
