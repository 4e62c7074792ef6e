/*
 * Describes the graphic overrides of one element's surface and cut, each with a colour, a pattern
 * id and visibility. Also records the colour applied to an element next to the override it had
 * before.
 */
using Obtalix.Core.Views;

namespace Obtalix.Core.Colorizer
{
    /// <summary>ค่า override ของพื้นผิวและรอยตัด</summary>
    public sealed record SurfaceOverride(Rgb? SurfaceColor, long SurfacePattern, bool SurfaceVisible,
                                         Rgb? CutColor, long CutPattern, bool CutVisible)
    {
        /// <summary>ไม่มี override</summary>
        public static SurfaceOverride None { get; } = new(null, -1, true,
                                                          null, -1, true);

        /// <summary>เติมสีทึบทั้งพื้นผิวและรอยตัด</summary>
        public static SurfaceOverride SolidFill(Rgb colour, long solidPattern)
        {
            return new SurfaceOverride(colour, solidPattern, true, colour, solidPattern, true);
        }

        /// <summary>แสดงสีที่ใส่ทั้งพื้นผิวและรอยตัดหรือไม่</summary>
        public bool Shows(Rgb applied)
        {
            // True only when both the surface and the cut colour equal the applied colour; a match
            // on one side alone gives false.
            return SurfaceColor == applied && CutColor == applied;
        }
    }

    /// <summary>ผลของการใส่สีหนึ่ง Element</summary>
    public sealed record ColorizeEntry(string ElementGlobalId, SurfaceOverride Original, Rgb Applied);
}
