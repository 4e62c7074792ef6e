/*
 * Holds at most one value per settings layer and resolves it by scanning the layers from highest
 * to lowest enum number, returning the first value found along with its layer. The constructor
 * fills the Default layer and Clear refuses to remove it, so Resolve always ends with a value.
 */
namespace Obtalix.Core.Settings;

/// <summary>
/// ค่าที่หักกันเป็นลำดับชั้น ชั้นสูงกว่าทับชั้นต่ำกว่า
/// </summary>
public sealed class LayeredSetting<T>
{
    /// <summary>
    /// Only layers that were explicitly set appear here. A missing key means the layer falls
    /// through to the next lower one.
    /// </summary>
    private readonly Dictionary<SettingLayer, T> _values = new();

    public LayeredSetting(string key, T defaultValue)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("setting ต้องมี key", nameof(key));
        }

        Key = key;
        _values[SettingLayer.Default] = defaultValue;
    }

    public string Key { get; }

    /// <summary>ค่าจากชั้นสูงสุดที่มีค่า</summary>
    public T Value => Resolve().Value;

    public SettingLayer Source => Resolve().Layer;

    public ResolvedSetting<T> Resolve()
    {
        foreach (var layer in Layers)
        {
            if (_values.TryGetValue(layer, out var value))
            {
                // Example: if only Default and one higher layer are set, the higher one is met
                // first and wins. Clearing it makes the next call return the Default value.
                return new ResolvedSetting<T>(Key, value, layer);
            }
        }

        // ชั้น Default มีค่าเสมอ — ถ้าถึงนี่ได้ แปลว่า _values ถูกแก้จากข้างใน
        throw new InvalidOperationException(
            $"setting \"{Key}\" ไม่มีค่าในชั้นใดเลย");
    }

    public void Set(SettingLayer layer, T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        _values[layer] = value;
    }

    /// <summary>ถอยกลับไปใช้ชั้นที่ต่ำกว่า — ชั้น Default ลบไม่ได้</summary>
    public void Clear(SettingLayer layer)
    {
        if (layer == SettingLayer.Default)
        {
            throw new InvalidOperationException(
                $"ลบค่าชั้น Default ของ setting \"{Key}\" ไม่ได้");
        }

        _values.Remove(layer);
    }

    /// <summary>
    /// Reports only explicit values. IsSetIn(Default) is always true, since Default cannot be
    /// cleared.
    /// </summary>
    public bool IsSetIn(SettingLayer layer) => _values.ContainsKey(layer);

    /// <summary>ชั้นสูงสุด (<seealso cref="SettingLayer.Workstation"/>) ลงมา (<seealso cref="SettingLayer.Default"/>)</summary>
    private static IEnumerable<SettingLayer> Layers =>
        Enum.GetValues<SettingLayer>().OrderByDescending(layer => (int)layer);
}

/// <summary>
/// ค่าที่แก้แล้ว พร้อมรู้ว่าค่านี้มาจากชั้นไหน
/// </summary>
/// <param name="Layer">ให้ผู้ใช้เห็นได้ว่าการตั้งนี้มีผลจากที่ไหน</param>
public readonly record struct ResolvedSetting<T>(string Key, T Value, SettingLayer Layer);
