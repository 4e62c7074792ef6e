using Obtalix.Core.Views;

namespace Obtalix.Core.Colorizer;

/// <summary>One colouring asked for: the field grouped by, each group's colour by key, which elements, in which views.</summary>
public sealed record ColorizeRequest(string Field, IReadOnlyDictionary<string, Rgb> Colours, ColorizeScope Scope,
    IReadOnlyList<string> ViewGlobalIds);
