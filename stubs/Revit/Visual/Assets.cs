// Stand-in for Revit (the host), which can't be had here: rendering assets are trees of named
// properties that an edit scope copies, changes and writes back. Revit's material library is not
// here, so the application offers no library assets.
namespace Autodesk.Revit.DB.Visual;

public enum AssetType { Appearance = 4 }

public partial class AssetProperty
{
    private readonly List<AssetProperty> _connected = new();
    internal AssetProperty(string name) => Name = name;

    public string Name { get; }
    public int NumberOfConnectedProperties => _connected.Count;
    public AssetProperty GetConnectedProperty(int index) => _connected[index];
    public Asset? GetSingleConnectedAsset() => _connected.Count == 1 ? _connected[0] as Asset : null;

    public void AddConnectedAsset(string schemaId)
    {
        if (_connected.Count > 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The property already has a connected asset.");
        _connected.Add(Asset.OfSchema(schemaId));
    }

    // A deep copy, for an edit that may be thrown away.
    internal AssetProperty Copy()
    {
        var copy = CopySelf();
        copy._connected.AddRange(_connected.Select(c => c.Copy()));
        return copy;
    }
    private protected virtual AssetProperty CopySelf() => new(Name);
}

public partial class AssetProperties : AssetProperty
{
    private protected readonly List<AssetProperty> Properties = new();
    internal AssetProperties(string name) : base(name) { }

    public int Size => Properties.Count;
    public AssetProperty this[int index] => Properties[index];
    public AssetProperty? FindByName(string name) => Properties.FirstOrDefault(p => p.Name == name);
}

public partial class Asset : AssetProperties
{
    internal Asset(string name, string title, IEnumerable<AssetProperty> properties) : base(name)
    {
        Title = title;
        Properties.AddRange(properties);
    }

    public string Title { get; }

    // A new asset of a known schema, with its properties at their defaults.
    internal static Asset OfSchema(string schemaId) => schemaId switch
    {
        "UnifiedBitmapSchema" => new Asset(schemaId, "Bitmap",
        [
            new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap), new AssetPropertyBoolean(UnifiedBitmap.TextureScaleLock) { Value = true },
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX) { Value = 1 }, new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY) { Value = 1 },
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetX), new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldOffsetY),
        ]),
        _ => throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown asset schema: " + schemaId)
    };

    private protected override AssetProperty CopySelf() => new Asset(Name, Title, Properties.Select(p => p.Copy()));
}

public partial class AssetPropertyString(string name) : AssetProperty(name)
{
    /// <summary>
    /// Settable at any time here; Revit throws when an asset property is set outside an edit scope.
    /// </summary>
    public string? Value { get; set; }
    private protected override AssetProperty CopySelf() => new AssetPropertyString(Name) { Value = Value };
}

public partial class AssetPropertyBoolean(string name) : AssetProperty(name)
{
    public bool Value { get; set; }
    private protected override AssetProperty CopySelf() => new AssetPropertyBoolean(Name) { Value = Value };
}

// A length, held in feet.
public partial class AssetPropertyDistance(string name) : AssetProperty(name)
{
    public double Value { get; set; }
    /// <summary>
    /// Always feet here; in Revit each distance property carries its own unit, which may be
    /// another.
    /// </summary>
    public ForgeTypeId GetUnitTypeId() => UnitTypeId.Feet;
    private protected override AssetProperty CopySelf() => new AssetPropertyDistance(Name) { Value = Value };
}

public partial class AssetPropertyDoubleArray4d(string name) : AssetProperty(name)
{
    /// <summary>
    /// Only a name here; Revit's class also gets and sets its four values, such as a colour.
    /// </summary>
    private protected override AssetProperty CopySelf() => new AssetPropertyDoubleArray4d(Name);
}

public static partial class UnifiedBitmap
{
    public const string UnifiedbitmapBitmap = "unifiedbitmap_Bitmap";
    public const string TextureScaleLock = "texture_ScaleLock";
    public const string TextureRealWorldScaleX = "texture_RealWorldScaleX";
    public const string TextureRealWorldScaleY = "texture_RealWorldScaleY";
    public const string TextureRealWorldOffsetX = "texture_RealWorldOffsetX";
    public const string TextureRealWorldOffsetY = "texture_RealWorldOffsetY";
}

// Edits a copy of an appearance element's asset; committing writes the copy back.
public partial class AppearanceAssetEditScope(Document document) : IDisposable
{
    private AppearanceAssetElement? _element;
    private Asset? _editing;

    public Asset Start(ElementId assetElementId)
    {
        if (_editing != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope is already active.");
        _element = document.GetElement(assetElementId) as AppearanceAssetElement
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an appearance asset element.");
        return _editing = (Asset)_element.GetRenderingAsset().Copy();
    }

    public void Commit(bool updateAssetElements)
    {
        if (_element is null || _editing is null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope is not active.");
        _element.SetRenderingAsset(_editing);
        _editing = null;
    }

    public void Dispose() => _editing = null;
}
