/*
 * Immutable records carrying one wall face that will receive a cornice, with its reference, host,
 * placement vectors and openings, plus a cornice type's id, name and millimetre sizes.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Dimensions;
using Obtalix.Core.WallCornice;namespace Obtalix.Revit.Adapter;

/// <summary>หน้าผนังที่จะติดบัว — อ้างอิงหน้า ผนังที่ถือ จุดตั้ง แนวผนัง ทิศออก และช่องเปิด.</summary>
public sealed record CorniceFace(Reference Reference, Element Host, XYZ Origin, XYZ Along, XYZ Out, IReadOnlyList<CorniceOpening> Openings, double StartMm = 0, double EndMm = 0, double TopMm = 0);

public sealed record CorniceType(ElementId Id, string Name, double BandMm, double ProjectionMm);
