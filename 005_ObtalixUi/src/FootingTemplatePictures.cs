/*
 * Finds a picture for a footing template id, trying an image file under the configured folder
 * first and then a PNG embedded in the assembly. Folder files are decoded anew on each call, while
 * embedded lookups, including misses, are cached by id.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Collections.Generic;
using Obtalix.Core.Rebar;

namespace Obtalix.Ui;
public static class FootingTemplatePictures
{
    private static readonly Dictionary<string, ImageSource?> Shipped = new();
    public static string? Folder { get; set; }

    public static ImageSource? Of(string id)
    {
        string? folder = Folder;
        if (folder is not null)
        {
            string path = ReinforcementLibrary.PicturePath(folder, id);
            if (File.Exists(path))
            {
                return FromFile(path);
            }
        }
        if (Shipped.TryGetValue(id, out ImageSource? image))
        {
            return image;
        }
        ImageSource? loaded = null;
        using (Stream? stream = typeof(FootingTemplatePictures).Assembly.GetManifestResourceStream("Obtalix.Ui.FootingTemplates." + id + ".png"))
        {
            if (stream is not null)
            {
                loaded = Load(stream);
            }
        }
        // Storing null as well means an id with no embedded resource is never searched for again.
        Shipped[id] = loaded;
        return loaded;
    }

    public static ImageSource? FromFile(string path)
    {
        // The whole file is read into memory before decoding, and an unreadable or undecodable
        // file yields null instead of throwing.
        try
        {
            using MemoryStream memory = new(File.ReadAllBytes(path));
            return Load(memory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or FileFormatException or ArgumentException)
        {
            return null;
        }
    }

    private static ImageSource Load(Stream stream)
    {
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad decodes every pixel during EndInit, so callers may dispose the stream as soon as
        // Load returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the image read-only and usable from any thread.
        image.Freeze();
        return image;
    }
}
