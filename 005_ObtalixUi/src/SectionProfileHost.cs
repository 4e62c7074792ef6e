using System;
using System.Collections.Generic;
using Obtalix.Core.Sections;

namespace Obtalix.Ui;

/// <summary>
/// Värdskal för rollen profilbytare: modellens namn och om den är en
/// projektfil.
/// <paramref name="Apply"/> tillämpar en sektionsuppsättning med dess
/// profiltyper, <paramref name="SaveDefault"/> sparar uppsättningen som
/// standard.
/// <paramref name="Bends"/> är byglets krökningsprofil; null där bygel fattas.
/// </summary>
public sealed record SectionProfileHost(
    string ModelName,
    bool ProjectFile,
    Action<SectionSet, IReadOnlyList<SpType>> Apply,
    Func<SectionSet, bool> SaveDefault,
    RebarBendHost? Bends = null);
