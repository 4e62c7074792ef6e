using System.Linq;

namespace Obtalix.Core.CadSet;

/// <summary>The width and height one sheet occupies while being placed.</summary>
/// <param name="Width">Horizontal extent; zero when unknown.</param>
/// <param name="Height">Vertical extent; zero when unknown.</param>
public readonly record struct SheetSize(double Width, double Height);

/// <summary>Where one sheet's corner sits in model space.</summary>
/// <param name="X">Horizontal coordinate; larger is further right.</param>
/// <param name="Y">Vertical coordinate; larger is further up.</param>
public readonly record struct SheetPlace(double X, double Y);

/// <summary>
/// Places a batch of frames in a grid in model space, the way <c>CADSET</c> lays a job out.
/// </summary>
public static class ModelSpaceGrid {
  /// <summary>
  /// Gap between neighbouring sheets as a share of the widest sheet.
  /// </summary>
  /// <remarks>
  /// Scaled by the widest sheet rather than each one's own size so every row and every
  /// column reads as uniformly spaced.
  /// </remarks>
  public const double GapRatio = 0.1;

  /// <summary>Places sheets in order, starting a new row after <paramref name="perRow"/>.</summary>
  /// <param name="sizes">Widths and heights, in the order they will be placed.</param>
  /// <param name="perRow">
  /// Sheets per row; anything below one is treated as one, so a bad value degrades to a
  /// single column instead of dividing by zero downstream.
  /// </param>
  /// <returns>
  /// Where each sheet's own origin goes. New rows descend, so reading the page top to
  /// bottom follows the order of <paramref name="sizes"/>.
  /// </returns>
  public static IReadOnlyList<SheetPlace> Place(IReadOnlyList<SheetSize> sizes, int perRow) {
    ArgumentNullException.ThrowIfNull(sizes);

    perRow = Math.Max(1, perRow);
    // An empty batch gets no gap, since Max would throw on an empty sequence.
    double gap = sizes.Count == 0 ? 0 : sizes.Max(size => size.Width) * GapRatio;

    List<SheetPlace> places = new(sizes.Count);
    double x = 0;
    double y = 0;
    double rowHeight = 0;

    for (int index = 0; index < sizes.Count; index++) {
      // With perRow 3, indexes 3, 6, 9 start new rows; index 0 never does, so the first row starts
      // at the origin.
      if (index > 0 && index % perRow == 0) {
        x = 0;
        // The row drops by the tallest sheet of the row just finished plus one gap. Example:
        // heights 400 and 500, widest sheet 1000, so y falls by 500 + 100 = 600.
        y -= rowHeight + gap;
        rowHeight = 0;
      }

      places.Add(new SheetPlace(x, y));
      // Each sheet advances x by its own width plus the shared gap, so columns line up only when
      // the widths match.
      x += sizes[index].Width + gap;
      // Row height is tracked across the whole row so a short sheet never lets the next row
      // overlap a taller neighbour.
      rowHeight = Math.Max(rowHeight, sizes[index].Height);
    }

    return places;
  }
}
