using Obtalix.Core.Colorizer;
using Obtalix.Core.Contour;

namespace Obtalix.Core.Counter;

/// <summary>The built-in kitchen materials.</summary>
public static class KitchenMaterials
{
    /// <summary>
    /// Tolerates a retired key: a saved spec that names one that no longer exists
    /// falls back to the first board.
    /// </summary>
    public static KitchenMaterial Find(string key)
        => Boards.Concat(Tops).FirstOrDefault(m =>
            string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Boards[0];

    /// <summary>Cabinet boxes and base.</summary>
    public static readonly IReadOnlyList<KitchenMaterial> Boards =
    [
        new("White", "ขาวด้าน",            244, 243, 239),
        new("Oak",   "ลายไม้โอ๊ค",         201, 162, 110),
        new("Walnut","ลายไม้วอลนัท",       122,  85,  58),
        new("Grey",  "เทา",                140, 147, 154),
        new("Black", "ดำด้าน",              58,  61,  66),
    ];

    /// <summary>Countertops read darker than the boards they sit on.</summary>
    public static readonly IReadOnlyList<KitchenMaterial> Tops =
    [
        new("Stone",    "หินเทา",            154, 163, 173),
        new("Granite",  "แกรนิตดำ",           60,  63,  68),
        new("Quartz",   "ควอตซ์ขาว",         236, 234, 230),
        new("Steel",    "สแตนเลส",            196, 201, 206),
    ];
}
