using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Obtalix.Ui.Theme;

/// <summary>
/// Obtalix's design language.
/// </summary>
/// <remarks>
/// One theme for every window, loaded once and merged into each window's resources so a
/// <c>DynamicResource</c> in any of them resolves.
/// </remarks>
public static class Arctic
{
    /// <summary>The family every renderer is handed first.</summary>
    public const string FontFamilyName = "Kanit";

    /// <summary>Where <see cref="FontFamilyName"/> falls back to — Thai-capable, so the head stays Thai.</summary>
    public const string FallbackFontFamilyName = "Leelawadee UI";

    /// <summary>Every brush, style and control template in Arctic.xaml.</summary>
    public static ResourceDictionary Resources => Dictionary.Value;

    /// <summary>
    /// Kanit, or its fallback, which <see cref="Apply"/> gives a window's <c>FontFamily</c>.
    /// </summary>
    public static FontFamily FontFamily => Font.Value;

    /// <summary>A brush from Arctic.xaml by its name without the <c>Kh.</c> prefix.</summary>
    public static System.Windows.Media.Brush Brush(string name)
    {
        // A missing key or a non-brush value both throw, which names the brush that was asked for.
        return Resources["Kh." + name] as System.Windows.Media.Brush
            ?? throw new System.InvalidOperationException("Arctic.xaml has no brush Kh." + name);
    }

    /// <summary>
    /// A control style or template from Arctic.xaml, by its x Key.
    /// </summary>
    public static Style Style(string key)
    {
        return Resources[key] as Style
            ?? throw new System.InvalidOperationException("Arctic.xaml has no style " + key);
    }

    /// <summary>Gives a window the theme's resources, font and text rendering.</summary>
    public static void Apply(Window window)
    {
        System.ArgumentNullException.ThrowIfNull(window);

        // The same dictionary instance is merged into every window, so a change to a shared
        // resource shows in all of them.
        window.Resources.MergedDictionaries.Add(Resources);
        window.FontFamily = FontFamily;
        window.FontSize = 14;
        window.FontWeight = FontWeights.Light;
        window.Foreground = Brush("Text");

        // Ideal formatting keeps glyph layout true to the font outlines, and ClearType is asked
        // for explicitly.
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(window, TextRenderingMode.ClearType);

        OurWindows.Register(window);
    }

    private static ResourceDictionary Load()
    {
        const string member = "Obtalix.Ui.Theme.Arctic.xaml";

        // The manifest name is the default namespace plus the folder path, so moving or renaming
        // the file breaks this lookup.
        using var stream = typeof(Arctic).Assembly.GetManifestResourceStream(member)
            ?? throw new System.InvalidOperationException("Arctic.xaml is not embedded in Obtalix.Ui.");
        return (ResourceDictionary)System.Windows.Markup.XamlReader.Load(stream);
    }

    /// <summary>Kanit off disk, else Leelawadee UI, named by family.</summary>
    private static FontFamily LoadFont()
    {
        try
        {
            // A null or empty directory name leaves just "Fonts", which is relative to the working
            // directory.
            var folder = Path.Combine(Path.GetDirectoryName(typeof(Arctic).Assembly.Location) ?? string.Empty, "Fonts");
            // Kanit is used only when the Fonts folder beside the assembly holds at least one
            // .ttf; an empty folder falls back.
            if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.ttf").Any())
            {
                // The trailing separator makes the URI a folder, so "./#Kanit" resolves inside it,
                // and Leelawadee UI is the second family in the list.
                return new FontFamily(
                    new Uri(folder + Path.DirectorySeparatorChar),
                    "./#Kanit, " + FallbackFontFamilyName);
            }
        }
        catch (System.Exception)
        {
            // The directory moved, or its URI would not build — the theme still opens either way.
        }
        return new FontFamily(FallbackFontFamilyName);
    }

    /// <summary>
    /// Lazy makes sure the dictionary and font are each built once and shared by every window.
    /// </summary>
    private static readonly Lazy<ResourceDictionary> Dictionary = new(Load);
    private static readonly Lazy<FontFamily> Font = new(LoadFont);
}

/// <summary>The parts of the DWM acrylic work that the single XAML language cannot reach.</summary>
/// <remarks>
/// DWM's SYSTEMBACKDROP_TYPE, extending the frame into the client area and the
/// immersive-dark-mode flag are the same calls for every window, so they stay in one place.
/// </remarks>
internal static class Backdrop
{
    private const int UseImmersiveDarkMode = 20;
    private const int WindowCornerPreference = 33;
    private const int SystemBackdropType = 38;

    private const int CornerRound = 2;             // DWMWCP_ROUND
    private const int BackdropTransientWindow = 3; // DWMSBT_TRANSIENTWINDOW, which renders as Acrylic.

    /// <summary>DWMWA_SYSTEMBACKDROP_TYPE is Windows 11 build 22621. Below it the attribute is refused.</summary>
    private const int FirstBackdropBuild = 22_621;

    /// <summary>
    /// This is read from Environment.OSVersion, so the check only holds if the process sees the
    /// true build number.
    /// </summary>
    public static bool MayWork => Environment.OSVersion.Version.Build >= FirstBackdropBuild;

    /// <returns>null, or why the system did not offer one.</returns>
    public static string? TryApply(Window window)
    {
        if (!MayWork)
        {
            return "Windows build " + Environment.OSVersion.Version.Build + " has no system backdrop (needs " + FirstBackdropBuild + ")";
        }

        try
        {
            // EnsureHandle creates the HWND if the window has not been shown yet, which lets this
            // run before Show.
            var hwnd = new WindowInteropHelper(window).EnsureHandle();

            var dark = 0;                                  // light glass over a silver desktop
            DwmSetWindowAttribute(hwnd, UseImmersiveDarkMode, ref dark, sizeof(int));

            var corner = CornerRound;
            DwmSetWindowAttribute(hwnd, WindowCornerPreference, ref corner, sizeof(int));

            // Extend into the whole frame, or the backdrop stops at the caption strip and the body is opaque.
            var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            var extended = DwmExtendFrameIntoClientArea(hwnd, ref margins);
            // A non-zero HRESULT stops the work here, so the backdrop type is never set on a
            // window whose frame did not extend.
            if (extended != 0)
            {
                return "DwmExtendFrameIntoClientArea failed (0x" + extended.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ")";
            }

            var backdrop = BackdropTransientWindow;
            var accepted = DwmSetWindowAttribute(hwnd, SystemBackdropType, ref backdrop, sizeof(int));
            if (accepted != 0)
            {
                return "DWMWA_SYSTEMBACKDROP_TYPE refused (0x" + accepted.ToString("X8", CultureInfo.InvariantCulture) + ")";
            }

            // The window's own clear colour is still opaque white, and DWM paints the whole client
            // area with it before anything of ours draws. Transparent is what lets the acrylic show.
            System.Windows.Interop.HwndSource.FromHwnd(hwnd)!.CompositionTarget!.BackgroundColor = System.Windows.Media.Colors.Transparent;

            return null;
        }
        catch (Exception error)
        {
            // Every failure is handed back as text, never thrown, so a window without acrylic
            // still opens.
            return error.GetType().Name + ": " + error.Message;
        }
    }

    private struct Margins
    {
        public int Left, Right, Top, Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);
}
