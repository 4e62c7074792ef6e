namespace Obtalix.Ui
{
    /// <summary>How the shared message window is Thai-worded by default.</summary>
    public enum MessageKind
    {
        /// <summary>
        /// The Thai comments give each kind's default window title.
        /// </summary>
        Success,   // "สำเร็จ"
        Partial,   // "สำเร็จบางส่วน"
        Failed,    // "ไม่สำเร็จ"
        Info,      // "แจ้งเตือน"
        Question   // "ยืนยัน"
    }
}
