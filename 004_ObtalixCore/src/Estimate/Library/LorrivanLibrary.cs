using System;
using System.Collections.Generic;
using Obtalix.Core.Estimate.Quantity;

namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// <b>The priced LORRIVAN library</b>: the catalogues the estimate prices against gathered into one
/// place so a caller hands over a single value instead of seven. <see cref="Of"/> reads a live
/// library into it where <see cref="Shipped"/> builds one from the built-in seed.
/// </summary>
public sealed record LorrivanLibrary(
    IReadOnlyList<UniFormatCode> UniFormats,
    IReadOnlyDictionary<string, QuantityKind> Primaries,
    IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> Recipes,
    IReadOnlyList<WbsCode> Wbs,
    IReadOnlyList<CostItem> Costs,
    IReadOnlyList<MasterFormatCode> MasterFormats,
    IReadOnlyList<Brand> Brands)
{
    /// <summary>Every catalogue from the built-in seed.</summary>
    public static LorrivanLibrary Shipped() => new(
        LibrarySeed.UniFormats(), LibrarySeed.UniFormatPrimaries(), Obtalix.Core.Estimate.Library.Recipes.Defaults,
        LibrarySeed.Wbs(), LibrarySeed.Costs(), LibrarySeed.MasterFormats(), LibrarySeed.Brands());

    /// <summary>Every catalogue from a live <see cref="LibraryStore"/>.</summary>
    public static LorrivanLibrary Of(LibraryStore store)
    {
        // A null store throws ArgumentNullException here, before any catalogue is read, so the
        // failure names the argument rather than surfacing later from inside the first store call.
        ArgumentNullException.ThrowIfNull(store);
        // The seven reads follow the record's parameter order, matching Shipped, so a library
        // built from the seed and one built from a saved store have the same shape.
        return new LorrivanLibrary(
            store.AllUniFormats(), store.UniFormatPrimaries(), store.Recipes(),
            store.Wbs(), store.Costs(), store.MasterFormats(), store.Brands());
    }
}
