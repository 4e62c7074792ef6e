using System;
using System.IO;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Drafting;
using Obtalix.Core.VicinityMap;
using Obtalix.Ui;

namespace Obtalix.Revit.App;

/// <summary>
/// Where a picture layer's images live once they have been chosen: a copy of the image under
/// <c>%APPDATA%\OBTALIX\Revit\map-images</c>, under a fresh name, so the link keeps working
/// when the user's original goes away. The real file the user chose is never modified.
/// </summary>
internal static class LayerPicture
{
    /// <summary>Where the copied and fogged images live.</summary>
    public static string Folder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "map-images");

    /// <summary>Copies <paramref name="chosen"/> to a name that survives the user's original going away.</summary>
    public static string Keep(string chosen)
    {
        // Creates the folder on first use; CreateDirectory does nothing when it already exists.
        Directory.CreateDirectory(Folder);
        // A new Guid per call means choosing the same file twice yields two separate copies, and
        // File.Copy never meets an existing target.
        string shown = Path.Combine(Folder, MapImageFiles.OriginalName(Guid.NewGuid(), chosen));
        File.Copy(chosen, shown);
        return shown;
    }

    /// <summary>
    /// The change set that puts <paramref name="percent"/> fog on a view's layer, or null when
    /// there is no original to work from.
    /// </summary>
    /// <remarks>
    /// <para>The original is what <see cref="MapImageFiles.IdOf"/> recognises behind the fogged
    /// names, so fog is computed from it and never stacked on an already-fogged copy.</para>
    /// <para>Each percent step gets its own file name, so the reference changes and the fog
    /// reaches the drawing.</para>
    /// </remarks>
    public static IChangeSet? SeeThrough(string layer, string viewId, string shownPath, int percent)
    {
        string id = MapImageFiles.IdOf(shownPath);
        // Only the copy with percent 0 counts as the original, so fog is never recomputed from a
        // faded file.
        string? original = Directory.Exists(Folder)
            ? Array.Find(Directory.GetFiles(Folder, id + ".*"), f => MapImageFiles.PercentOf(f) == 0)
            : null;
        if (original is null)
            return null;

        percent = MapImageFiles.Clamp(percent);
        // Zero fog points back at the original itself; other steps reuse an existing faded file
        // instead of rewriting it.
        string target = percent == 0 ? original : Path.Combine(Folder, MapImageFiles.FadedName(shownPath, percent));
        if (!File.Exists(target))
            ImageFade.Save(original, target, percent);

        return ViewLayer.ReloadImage(layer, viewId, target);
    }
}
