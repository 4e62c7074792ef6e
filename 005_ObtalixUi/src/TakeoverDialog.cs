/*
 * Builds a fixed-size modal dialog for a license seat conflict, explaining who holds the seat and
 * offering to move the license to this machine. The target device comes from the stopping device
 * when the verdict reason is `Stopped`, and otherwise from the first in-use entry. With a target,
 * the dialog asks for the account password and passes the device id to the caller's `takeover`
 * callback in `Stop` mode. A captured `done` flag, exposed through the `moved` function, lets
 * `Show` report after the modal loop ends whether the takeover succeeded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// License ชนกันถึงโควต้า — บอก "ใครใช้อยู่" แล้วเสนอ "ใช้ที่เครื่องนี้" พร้อมรหัสผ่านไว้ยืนยันว่าเป็นเจ้าของ
/// </summary>
public static class TakeoverDialog
{
    /// <returns>true = login ใหม่ทับแล้ว → เรียกเช็ค license ซ้ำ</returns>
    public static bool Show(nint owner, LicenseVerdict verdict,
        Func<int, TakeoverMode, string?, Task<ApiResult<bool>>> takeover)
    {
        // `ShowDialog` blocks until the window closes, so `moved()` is read only after the user's
        // choice is final.
        Build(owner, verdict, takeover, out var moved).Window.ShowDialog();
        return moved();
    }

    /// <summary>
    /// Returns the window without showing it; `moved` reads the local `done` flag captured below.
    /// </summary>
    internal static GlassWindow Build(nint owner, LicenseVerdict verdict,
        Func<int, TakeoverMode, string?, Task<ApiResult<bool>>> takeover, out Func<bool> moved)
    {
        string title, why;
        int? target;
        if (verdict.Reason == LockReason.Stopped)
        {
            title = "ย้ายไปใช้ที่ " + (verdict.StoppedBy ?? "เครื่องอื่น") + " แล้ว";
            why = "คำสั่ง OBTALIX ที่เครื่องนี้หยุดไว้ · งานในโมเดลไม่เสียอะไร · OBTALIX ออนไลน์ยังใช้ได้";
            target = verdict.StoppedById;
        }
        else
        {
            title = (verdict.InUse.FirstOrDefault()?.Name ?? "เครื่องอื่น") + " ใช้งานอยู่";
            // Minutes since last seen are truncated by the cast and floored at 1: 30 seconds gives
            // 0 and is shown as 1, while 125 seconds gives 2.
            var quota = $"ใช้ได้พร้อมกัน {verdict.Limit} เครื่อง"
                + (verdict.InUse.FirstOrDefault()?.ActiveAt is { } seenAt
                    ? $" · เห็นล่าสุด {System.Math.Max(1, (int)(System.DateTimeOffset.Now - seenAt).TotalMinutes)} นาทีที่แล้ว" : string.Empty);
            why = quota;
            target = verdict.InUse.FirstOrDefault()?.DeviceId;
        }

        var glass = new GlassWindow("OBTALIX", "ใช้พร้อมกันได้จำกัดจำนวนเครื่อง",
            "M12 3l10 18H2z M12 10v5 M12 18h.01", 520, 470, owner);
        glass.Window.ResizeMode = ResizeMode.NoResize;
        // Set only after a successful takeover; closing the window any other way leaves it false.
        var done = false;
        moved = () => done;

        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = 18, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = why, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14),
        });

        var note = GlassWindow.Note(string.Empty);
        var password = new PasswordBox { MinWidth = 300 };
        var use = GlassWindow.PrimaryButton("ใช้ที่เครื่องนี้");
        var later = GlassWindow.SecondaryButton("ยังไม่ใช้", isCancel: true);

        // Without a device id nothing can be moved, so the password field is omitted and the
        // action button stays disabled.
        if (target is null)
        {
            stack.Children.Add(Parts.Card(new TextBlock
            {
                Text = "ต่ออินเทอร์เน็ตแล้วเปิดคำสั่งอีกครั้ง เพื่อย้ายการใช้งานกลับมาเครื่องนี้",
                TextWrapping = TextWrapping.Wrap
            }));
            use.IsEnabled = false;
        }
        else
        {
            stack.Children.Add(Parts.Card(new TextBlock
            {
                Text = "ใช้ที่เครื่องนี้ = เครื่องนั้นออกจากระบบ · กลับไปใช้ที่เครื่องนั้นต้องเข้าสู่ระบบใหม่",
                TextWrapping = TextWrapping.Wrap
            }));
            stack.Children.Add(Parts.Gap(14));
            stack.Children.Add(Parts.Field("รหัสผ่านบัญชี account-portal.example", password));
            stack.Children.Add(Parts.Gap(6));
            stack.Children.Add(note);
        }

        glass.Body = stack;
        glass.SetFooter(null, new[] { later, use });

        later.Click += (_, _) => glass.Close();
        use.Click += async (_, _) =>
        {
            if (target is not { } device) return;
            if (password.Password.Length == 0)
            {
                Parts.Problem(note, "ใส่รหัสผ่านก่อน"); password.Focus(); return;
            }
            // Both buttons stay disabled while the request is pending, which blocks a second
            // request or dismissal mid-call; `finally` re-enables them even after success.
            use.IsEnabled = false; later.IsEnabled = false;
            note.Text = "กำลังย้าย…"; note.Foreground = Arctic.Brush("Muted");
            try
            {
                var result = await takeover(device, TakeoverMode.Stop, password.Password);
                // On failure the server message is shown, or a fallback if it is null, and the
                // password is cleared for a retry.
                if (result.Ok) { done = true; glass.Close(); }
                else { Parts.Problem(note, result.Message ?? "ย้ายไม่สำเร็จ — ลองอีกครั้ง"); password.Clear(); password.Focus(); }
            }
            catch (Exception ex) { Parts.Problem(note, "ติดต่อเว็บไม่ได้: " + ex.Message); }
            finally { use.IsEnabled = true; later.IsEnabled = true; }
        };
        // Focus goes to the Later button when there is no password field.
        glass.Window.Loaded += (_, _) => (target is null ? (System.Windows.UIElement)later : password).Focus();
        return glass;
    }
}
