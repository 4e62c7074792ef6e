// Stand-in for Revit (the host), which can't be had here: an element holding a rendering asset.
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB;

public partial class AppearanceAssetElement : Element
{
    private Asset _asset = null!;

    public static AppearanceAssetElement Create(Document document, string name, Asset asset)
    {
        if (document.Elements.OfType<AppearanceAssetElement>().Any(a => a.Name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use: " + name);
        return document.Add(new AppearanceAssetElement { _asset = (Asset)asset.Copy(), Name = name });
    }

    /// <summary>
    /// Hands out the held asset itself, writable; Revit's is read-only outside an edit scope.
    /// </summary>
    public Asset GetRenderingAsset() => _asset;
    public void SetRenderingAsset(Asset asset) { var old = _asset; _asset = (Asset)asset.Copy(); Document?.Changed(() => _asset = old); }
    public AppearanceAssetElement Duplicate(string name) => Create(Document, name, _asset);
}
