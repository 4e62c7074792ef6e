using System;
using System.Collections.Generic;

namespace Obtalix.Ui;

/// <summary>
/// The host seam QuantityView uses: what it needs from the model window, exposed as a model name and
/// two delegates rather than a reference to the MainWindow.
/// </summary>
public sealed record QuantityHost(
    string ModelName,
    Action<Action<ScanResult>> Rescan,
    Action<IReadOnlyList<string>, Action<int>> SelectInModel);
