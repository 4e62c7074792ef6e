using System.Globalization;

namespace Obtalix.Ui;

/// <summary>Thai culture on the Gregorian calendar — the year stays AD, while day and month
/// are written in Thai.</summary>
internal static class ScanDates
{
    public static CultureInfo Thai { get; } = Make();

    private static CultureInfo Make()
    {
        // GetCultureInfo returns a read-only culture, so it is cloned before its calendar can be
        // changed.
        var clone = (CultureInfo)CultureInfo.GetCultureInfo("th-TH").Clone();
        clone.DateTimeFormat.Calendar = new GregorianCalendar(); // keep the AD year as found
        return clone;
    }
}
