using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Obtalix.Core.Online;
using Obtalix.Revit.Adapter;

namespace Obtalix.Revit.App.Online;

/// <summary>
/// <see cref="ITypeSetIndex"/> of the Revit host. A Set's type list, with a picture per type,
/// is built once on Revit's main thread and then read from disk and memory.
/// </summary>
internal sealed class TypeSetIndex : ITypeSetIndex
{
    /// <summary>
    /// Re-read the model's types. A family document has none, which makes its every entry
    /// read as not on the model.
    /// </summary>
    public static void ReadModel(Document document)
    {
        // The set holds "kind|name" keys, the same shape InModel builds from a SetType, so both
        // sides must keep that one format.
        _model = document is null || document.IsFamilyDocument ? []
            : new FilteredElementCollector(document).WhereElementIsElementType().OfType<ElementType>().Where(t => RevitTypeSets.Kind(t) is not null)
                .Select(t => $"{RevitTypeSets.Kind(t)}|{t.Name}").ToHashSet();
    }

    public bool InModel(SetType type) => _model.Contains($"{type.Kind}|{type.Name}");
    private readonly Dictionary<string, IReadOnlyList<SetType>> _known = [];

    /// <summary>The type list of a held family. Null when it isn't built yet or can't be read.</summary>
    public IReadOnlyList<SetType>? Read(CatalogFamily family)
    {
        string folder = Folder(family);
        // A folder cached once is never read from disk again; a rebuild replaces the entry through
        // BuildAsync instead.
        if (_known.TryGetValue(folder, out IReadOnlyList<SetType>? held))
        {
            return held;
        }

        string file = Path.Combine(folder, "types.json");
        try
        {
            // A missing file means the list hasn't been built yet, and a failed read is treated
            // the same way. Both give null and leave nothing cached, so the next call tries the
            // disk again.
            held = File.Exists(file) ? JsonSerializer.Deserialize<List<SetType>>(File.ReadAllText(file), Options) : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            held = null;
        }

        if (held != null)
        {
            _known[folder] = held;
        }

        return held;
    }

    /// <summary>Open the file, list its placed types with a picture each, and cache the list.</summary>
    public Task BuildAsync(CatalogFamily family, string path)
    {
        // The work runs later on Revit's main thread. The caller awaits this source, which is
        // completed on either path below, so it never waits forever.
        TaskCompletionSource answer = new();
        RevitTask.Current.Run("Library Asset: อ่าน Type ในไฟล์ชุด", app =>
        {
            try
            {
                string folder = Folder(family);
                Directory.CreateDirectory(folder);
                Document set = RevitTypeSets.Open(app.Application, path);
                List<SetType> types = [];

                IReadOnlyList<ElementType> placed = RevitTypeSets.Placed(set);
                IReadOnlyList<string?> exportedPictures;
                try
                {
                    exportedPictures = RevitTypeSets.ExportIsometrics(set, placed, folder, 512);
                }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
                {
                    Serilog.Log.Warning(e, "Library Asset: no isometric pictures for {Family}", family.Name);
                    // One null per placed type keeps the list aligned by index with placed, and
                    // every type then falls back to its preview.
                    exportedPictures = placed.Select(t => (string?)null).ToList();
                }

                for (int ordinal = 0; ordinal < placed.Count; ordinal++)
                {
                    // Pictures are named by 1-based position. The first type gets 1.png, so the
                    // order of placed decides which file belongs to which type.
                    string target = Path.Combine(folder, $"{ordinal + 1}.png");
                    string? exported = exportedPictures[ordinal];
                    // The isometric picture is tried first. The preview is saved only when there
                    // was no export or squaring failed. A type with neither gets a null picture
                    // path.
                    bool exists = exported is not null && SquareClear(exported, target)
                        || SavePreview(placed[ordinal], target);
                    types.Add(new SetType(placed[ordinal].Name, RevitTypeSets.Kind(placed[ordinal]).Value, exists ? target : null));
                }

                // The file is written before the cache is updated, so a write failure leaves both
                // the disk and memory without the list.
                File.WriteAllText(Path.Combine(folder, "types.json"), JsonSerializer.Serialize(types, Options));
                _known[folder] = types;
                Serilog.Log.Information("Library Asset: {Family} ({Id} v{Version}) holds {Count} types",
                    family.Name, family.Id, family.Version, types.Count);
                // This runs only after types.json is on disk and cached, so awaiting callers can
                // call Read straight away.
                answer.SetResult();
            }
            catch (Exception e)
            {
                Serilog.Log.Warning(e, "Library Asset: types of {Family} not read", family.Name);
                answer.SetException(e);
            }
        });
        return answer.Task;
    }

    /// <summary>
    /// The isometric picture Revit exported for a Type, squared on clear: pixels that join
    /// the picture's border through white go fully clear — the viewport edges sit a
    /// fraction past the canvas, so the picture's own rim is a white band rounded corners
    /// would cut it to a sliver in (the wheelchair ramp's diagonals).
    /// </summary>
    /// <param name="exported">PNG Revit wrote — read, re-pixeled, resaved to
    /// <paramref name="target"/>; the exported file is left behind only on failure.</param>
    /// <param name="target">Square 512 px PNG written for the library.</param>
    /// <returns>True when the picture is in place.</returns>
    private static bool SquareClear(string exported, string target)
    {
        try
        {
            BitmapImage source = new();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(exported);
            source.EndInit();
            FormatConvertedBitmap picture = new(source, System.Windows.Media.PixelFormats.Bgra32, null, 0.0);
            int width = picture.PixelWidth, height = picture.PixelHeight, size = Math.Max(width, height);

            byte[] pixels = new byte[width * height * 4];
            // A pixel counts as white only when blue, green and red are all 246 or more. Alpha is
            // not checked.
            bool White(int at) => pixels[at * 4] >= 246 && pixels[at * 4 + 1] >= 246 && pixels[at * 4 + 2] >= 246;
            picture.CopyPixels(pixels, width * 4, 0);

            bool[] background = new bool[width * height];
            Stack<int> stack = new();
            // Every border pixel seeds the fill. Only white pixels connected to the edge turn
            // clear, so white areas fully enclosed by the drawing stay opaque.
            for (int x = 0; x < width; x++)
            {
                stack.Push(x);
                stack.Push((height - 1) * width + x);
            }

            for (int y = 0; y < height; y++)
            {
                stack.Push(y * width);
                stack.Push(y * width + width - 1);
            }

            while (stack.Count > 0)
            {
                int at = stack.Pop();
                // A pixel can be pushed more than once, so the visited check here keeps the fill
                // from looping.
                if (background[at] || !White(at))
                {
                    continue;
                }

                background[at] = true;
                int x = at % width, y = at / width;
                if (x > 0) stack.Push(at - 1);
                if (x < width - 1) stack.Push(at + 1);
                if (y > 0) stack.Push(at - width);
                if (y < height - 1) stack.Push(at + width);
            }

            // A new byte array is all zeros, so every pixel not copied in stays fully transparent.
            byte[] squared = new byte[size * size * 4];
            // The picture is centred on the longer side. For example, 600×400 gives size 600,
            // originX 0 and originY 100.
            int originX = (size - width) / 2, originY = (size - height) / 2;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int at = y * width + x;
                    if (background[at])
                    {
                        continue;
                    }

                    Array.Copy(pixels, at * 4, squared, ((y + originY) * size + x + originX) * 4, 4);
                }
            }

            // Scaling by 512/size always gives a 512 px square. For example, size 1024 scales by
            // 0.5.
            TransformedBitmap resized = new(
                BitmapSource.Create(size, size, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, squared, size * 4),
                new System.Windows.Media.ScaleTransform(512.0 / size, 512.0 / size));
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(resized));
            using (FileStream written = File.Create(target))
            {
                encoder.Save(written);
            }

            // The exported file is deleted only after the target has been saved, so a failure
            // leaves it where it is.
            File.Delete(exported);
            return true;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Serilog.Log.Warning(e, "Library Asset: picture {File} not squared", exported);
            return false;
        }
    }

    /// <summary>Revit's own preview at 256 px, saved when no isometric picture is in place.</summary>
    private static bool SavePreview(ElementType type, string file)
    {
        try
        {
            // GetPreviewImage and the Save call are found by reflection. If any piece is missing,
            // the method returns false instead of throwing.
            System.Reflection.MethodInfo? method = typeof(ElementType).GetMethod("GetPreviewImage");
            Type? size = method?.GetParameters().FirstOrDefault()?.ParameterType;
            if (method == null || size == null) return false;
            // The preview size is built from the method's first parameter type and given 256 and
            // 256.
            object? previewSize = Activator.CreateInstance(size, 256, 256);
            using IDisposable? bitmap = method.Invoke(type, [previewSize]) as IDisposable;
            if (bitmap == null) return false;
            object? png = Type.GetType("System.Drawing.Imaging.ImageFormat, System.Drawing.Common")?
                .GetProperty("Png")?.GetValue(null);
            var save = bitmap.GetType().GetMethod("Save", [typeof(string), png?.GetType() ?? typeof(object)]);
            if (save == null || png == null) return false;
            save.Invoke(bitmap, [file, png]);
            // This reports true only when the file really exists after Save.
            return File.Exists(file);
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "Library Asset: no preview for type {Type}", type.Name);
            return false;
        }
    }

    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    /// <summary>Kind|name of the model's types, which <see cref="ReadModel(Document)"/> refreshes.</summary>
    private static HashSet<string> _model = [];

    /// <summary>OBTALIX\Revit\online-families\type-sets — one &lt;id&gt;-v&lt;ver&gt;-iso folder per family version.</summary>
    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBTALIX", "Revit", "online-families", "type-sets");

    /// <summary>
    /// Each folder is keyed by id and version, so a new version of a family is built into a fresh
    /// folder.
    /// </summary>
    private static string Folder(CatalogFamily family) => Path.Combine(Root, $"{family.Id}-v{family.Version}-iso");
}
