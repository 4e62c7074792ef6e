using System.Text.Json;

namespace Obtalix.Core.Language;

/// <summary>The English words for the ribbon, read from the embedded
/// <c>ribbon-english.json</c>.
///
/// Thai stays the SOURCE; English is a DICTIONARY applied on top, and any word without
/// an entry simply stays Thai.</summary>
public sealed record RibbonWords(
    IReadOnlyDictionary<string, string> Panels,
    IReadOnlyDictionary<string, RibbonWords.Item> Items)
{
    /// <summary>The word json embedded in the assembly.</summary>
    private const string Resource = "Obtalix.Core.Language.ribbon-english.json";

    /// <summary>
    /// Loaded once when the type is first used; a missing resource or a missing panels or items
    /// property throws here and fails that first use.
    /// </summary>
    public static RibbonWords English { get; } = Load();

    private static RibbonWords Load()
    {
        using var stream = typeof(RibbonWords).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException($"{Resource} missing");
        using var document = JsonDocument.Parse(stream);
        // A panel entry whose value is JSON null falls back to its own key, the Thai word, so the
        // title stays as handed in.
        var panels = document.RootElement.GetProperty("panels").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetString() ?? p.Name);
        // Every item must have both text and tip properties; a null value becomes the empty
        // string, and a duplicate key in the JSON makes ToDictionary throw.
        var items = document.RootElement.GetProperty("items").EnumerateObject()
            .ToDictionary(
                p => p.Name,
                p => new Item(
                    p.Value.GetProperty("text").GetString() ?? "",
                    p.Value.GetProperty("tip").GetString() ?? ""));
        return new RibbonWords(panels, items);
    }

    /// <summary>A panel's title: its English word, or the Thai one it came with — so a Thai
    /// session, and a panel this ribbon does not know about, are left exactly as handed in.</summary>
    public string Panel(string thai, UiLanguage language)
        => language == UiLanguage.English && thai is not null && Panels.TryGetValue(thai, out var en) ? en : thai;

    public sealed record Item(string Text, string Tip);
}
