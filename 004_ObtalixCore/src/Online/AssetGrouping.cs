namespace Obtalix.Core.Online;

/// <summary>
/// The cards shown for catalogue assets, the type sets and family types behind them,
/// and the titled groups the cards are shown in.
/// </summary>

public sealed record AssetCard(
    CatalogFamily Family,
    AssetCardKind Kind,
    FamilyInModel InModel,
    bool Favourite,
    double Progress,
    SetType Type = null);
public sealed record SetType(string Name, SystemTypeKind Kind, string ImagePath);
public interface ITypeSetIndex
{
    IReadOnlyList<SetType> Read(CatalogFamily family);
    Task BuildAsync(CatalogFamily family, string path);
    /// <summary>
    /// Defaults to false, so an index that does not override it reports no type as in the model.
    /// </summary>
    public bool InModel(SetType type) => false;
}
public interface IFamilyTypeIndex
{
    IReadOnlyList<string> Read(CatalogFamily family);
    Task BuildAsync(CatalogFamily family, string path);
    /// <summary>
    /// Defaults to false, so an index that does not override it reports no family type as in the
    /// model.
    /// </summary>
    public bool InModel(CatalogFamily family, string type) => false;
}
public sealed record FamilyTypeItem(string Name, bool InModel);

public sealed record AssetGroup(string Title, IReadOnlyList<AssetCard> Cards);
