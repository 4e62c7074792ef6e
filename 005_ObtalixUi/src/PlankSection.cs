namespace Obtalix.Ui;

/// <summary>
/// The sizes of one deck section: clear span, plank length, bearings and beam widths at both
/// ends, and the plank thickness, with the tops, a note and whether it is sound.
/// </summary>
public sealed record PlankSection(string Bay,
	double ClearSpanMm, double LengthMm, double BearingStartMm, double BearingEndMm,
	double BeamWidthStartMm, double BeamWidthEndMm, double ThicknessMm,
	string BeamTop, string PlankTop, string Note, bool Ok);
