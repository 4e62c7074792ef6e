namespace Obtalix.Core.Online;

/// <summary>
/// Every word the sign-in page shows, decided where it can be tested.
/// </summary>
public static class SignInWording
{
    /// <summary>
    /// The account tab's notice — states what needs signing in, depending on whether the
    /// commands require it.
    /// </summary>
    public static string AccountTab(bool requireSignIn) =>
        requireSignIn
            ? "เข้าสู่ระบบด้วยบัญชีเว็บไซต์ เพื่อใช้คำสั่ง OBTALIX ใน Revit คลังแฟมิลี่ และคอร์สของคุณ\nบัญชีที่ยังไม่เคยใช้ ทดลองใช้ได้ทันทีหลังเข้าสู่ระบบ"
            : "เข้าสู่ระบบด้วยบัญชีเว็บไซต์ เพื่อใช้คลังแฟมิลี่ที่ซื้อไว้และดูคอร์สของคุณ\nทุกคำสั่งใน Revit ใช้ได้ตามปกติแม้ไม่เข้าสู่ระบบ";

    /// <summary>
    /// The online button's tooltip — what the account gives, and whether the commands need
    /// a sign-in first.
    /// </summary>
    public static string OnlineButtonTip(bool requireSignIn) =>
        requireSignIn
            ? "บัญชี addin-portal.example · คลังแฟมิลี่ · ไฟล์ที่ซื้อ · คอร์ส — เข้าสู่ระบบก่อนใช้คำสั่ง OBTALIX · ซื้อหรือต่ออายุสิทธิ์"
            : "บัญชี addin-portal.example · คลังแฟมิลี่ · ไฟล์ที่ซื้อ · คอร์ส — เข้าสู่ระบบใน Revit · ทุกคำสั่งใช้ได้ตามปกติแม้ไม่เข้าสู่ระบบ";
}
