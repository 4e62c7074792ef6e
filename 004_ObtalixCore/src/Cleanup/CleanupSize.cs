using System;
using System.Globalization;

namespace Obtalix.Core.Cleanup;

/// <summary>ขนาด Workshared ก่อน/หลังล้าง<b>เราวัดเอง</b> — ให้การล้างเห็นผลเป็นตัวเลข</summary>
/// <remarks>
/// Revit ไม่มี API บอก "หลังลบแล้วจะเหลือกี่ MB" และไม่มี snapshot ให้ Undo — ลบบน<b>สำเนา</b>
/// ไม่ได้ เพราะ Workshared + Dependent ขนาดขึ้นกับ<b>ผู้รับ Sync</b> จำลอง "คนอื่นรับเราแล้ว"
/// ไม่ได้ ได้แค่วัดหลัง<b>ลบจริง</b> ด้วยการ Synchronize สองครั้ง (ก่อน/หลังลบ) แล้วอ่าน `Detach` ของตัวเอง
/// </remarks>
public sealed record CleanupSize(long BeforeBytes, long AfterBytes)
{
    /// <summary>หน่วย MB ของจริง (1 MB = 1,000,000 B) — ไม่ใช่ 1,048,576</summary>
    private const double Mb = 1_000_000;

    /// <summary>ไม่รู้ = `null` ห้าม 0</summary>
    public static CleanupSize? Of(long beforeBytes, long afterBytes)
        => beforeBytes > 0 && afterBytes >= 0 ? new(beforeBytes, afterBytes) : null;

    /// <summary>
    /// Decimal megabytes with invariant culture, for example 540,900,000 bytes gives "540.9 MB".
    /// </summary>
    public static string Megabytes(long bytes) => (bytes / Mb).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>ไฟล์โตขึ้นแทนที่จะเล็กลง</summary>
    public bool Grew => AfterBytes > BeforeBytes;

    public string Before => Megabytes(BeforeBytes);
    public string After => Megabytes(AfterBytes);

    /// <summary>ต่างเท่าไร — เซ็นในตัว ห้าม prefix ใน XAML อีก</summary>
    public string Change => Signed(Math.Abs(AfterBytes - BeforeBytes) / Mb) + " MB";

    /// <summary>% แบบ signed ไว้ใส่หลัง<b>คำแรก</b>ของข้อความ (`Reduced −25.0% · 540.9 MB`) — ต้อง % `InvariantCulture`</summary>
    public string Percent => Signed(Math.Abs(AfterBytes - BeforeBytes) * 100.0 / BeforeBytes) + "%";

    /// <summary>สัดส่วนเทียบกับฝั่งที่ใหญ่กว่า</summary>
    public double BeforeShare => (double)BeforeBytes / Math.Max(BeforeBytes, AfterBytes);
    /// <summary>
    /// Values are in 0..1 with the larger side at 1; Of guarantees Before is positive, so the
    /// divisor is never zero.
    /// </summary>
    public double AfterShare => (double)AfterBytes / Math.Max(BeforeBytes, AfterBytes);

    /// <summary>เซ็นเอง — XAML ใส่ prefix มับช้อนเป็น `−−25%`</summary>
    private string Signed(double value) => (Grew ? "+" : "−") + value.ToString("0.0", CultureInfo.InvariantCulture);
}
