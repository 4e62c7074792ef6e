using System.Globalization;

namespace Obtalix.Core.Export;

/// <summary>
/// How many bytes a written file takes, written the way the drawer reads it.
/// </summary>
public static class FileSizeText
{
    private const double Kb = 1024d;
    private const double Mb = Kb * Kb;
    private const double Gb = Kb * Kb * Kb;

    /// <summary>
    /// Bytes, <c>KB</c>, <c>MB</c> or <c>GB</c> — never what the file system
    /// reports raw, which nobody reads at a glance.
    /// </summary>
    /// <remarks>
    /// KB rounds up and never shows a decimal. MB and GB keep one decimal.
    /// 1,024 is the step — Windows reports 1,024 bytes as 1 KB.
    /// </remarks>
    public static string Of(long bytes)
    {
        // Negative sizes skip the division and show raw bytes; zero shows "0 KB".
        if (bytes < 1024L * 1024L)
            return bytes < 0
                ? $"{bytes} B"
                : Math.Ceiling(bytes / Kb).ToString("0", CultureInfo.InvariantCulture) + " KB";
        if (bytes < 1024L * 1024L * 1024L)
            return (bytes / Mb).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        return (bytes / Gb).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
    }
}
