namespace Obtalix.Ui;

/// <summary>
/// One plank run's place and its label. <see cref="TurnTo"/> says where the run goes.
/// </summary>
public sealed record PlankLabel(int Index, double Xmm, double Ymm, string Text, string TurnTo, bool Ok);
