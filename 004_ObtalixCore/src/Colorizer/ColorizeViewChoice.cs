namespace Obtalix.Core.Colorizer;

/// <summary>A view the colouring can go to: its global id and name, whether it is the view open now, whether it is
/// 3D, and how many elements are coloured in it already.</summary>
public sealed record ColorizeViewChoice(string GlobalId, string Name, bool IsCurrent, bool Is3D, int Coloured);
