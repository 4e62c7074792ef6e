using System.IO;

namespace Obtalix.AutoCad;

/// <summary>A per-step trace, left beside whatever the command was told to do.</summary>
/// <remarks>
/// AutoCAD runs in its own window, so a plain sequence of timestamped lines is the only
/// record of which step a command reached.
/// </remarks>
internal static class Trail {
  static string? _path;

  /// <summary>Names the trace file and empties any earlier run's content.</summary>
  public static void Start(string path) {
    // The path is set before clearing, so Write still works even when emptying the file fails.
    _path = path;
    try {
      File.WriteAllText(path, string.Empty);
    } catch (IOException) {
      // Diagnosis only: the drive can fail just as a drawing does.
    }
  }

  /// <summary>Appends one timestamped step, doing nothing until Start has been called.</summary>
  public static void Write(string step) {
    if (_path is null)
      return;

    try {
      // Each step opens and appends separately, so the trace survives up to the last step even if
      // AutoCAD dies mid-merge.
      File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff") + " " + step + Environment.NewLine);
    } catch (IOException) {
      // Diagnosis only: a failed trace must never be what ruins an otherwise good merge.
    }
  }
}
