/*
 * Builds and shows a modal window for uninstalling OBTALIX. Show calls Build and gets back the
 * window plus a `done` delegate that reads a local `started` flag. It reads that delegate only
 * after ShowDialog returns, so the flag holds whatever the click handler set. If the install is
 * not for this user, the window only explains that an administrator must uninstall and offers one
 * close button. Otherwise it lists the effects, offers a checkbox (checked by default) for
 * deleting local data, and passes that choice to StartAsync from a danger-styled button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// หน้าต่างถอนการติดตั้ง OBTALIX — แสดงสิ่งที่จะเกิดขึ้น ให้เลือกลบข้อมูลในเครื่องด้วยหรือไม่
/// แล้วเริ่มถอนผ่าน <see cref="IUninstaller"/>
/// </summary>
public static class UninstallDialog
{
    /// <summary>
    /// เปิดหน้าต่างแบบ modal → true เมื่อเริ่มถอนแล้ว (หน้าต่างปิดเอง) / false เมื่อยกเลิก
    /// </summary>
    public static bool Show(IntPtr owner, IUninstaller uninstall)
    {
        // done is evaluated after ShowDialog so it reflects any start that happened before the
        // window closed.
        var c = Build(owner, uninstall, out Func<bool> done);
        c.Window.ShowDialog();
        return done();
    }

    /// <summary>
    /// สร้างหน้าต่างถอนการติดตั้ง
    /// </summary>
    /// <param name="done">จะคืน true เมื่อถอน "เริ่มแล้ว" (หน้าต่างปิด) / false เมื่อยกเลิก</param>
    internal static GlassWindow Build(IntPtr owner, IUninstaller uninstall, out Func<bool> done) {
        var c = new GlassWindow("ถอนการติดตั้ง OBTALIX", "เครื่อง " + Environment.MachineName,
                                "M12 3v8 M6.3 7.3a8 8 0 1 0 11.4 0", 520, uninstall.ForThisUser ? 520 : 300, owner);
        c.Window.ResizeMode = ResizeMode.NoResize;
        bool started = false;
        // The lambda captures the local variable itself, so setting started later in the click
        // handler is visible to the caller.
        done = () => started;

        var content = new StackPanel();
        c.Body = content;

        var keep = GlassWindow.SecondaryButton(uninstall.ForThisUser ? "ไม่ถอน" : "ปิด");
        keep.Click += (_, _) => c.Close();

        // ติดตั้งให้ทุกคนในเครื่อง — ถอนจากที่นี่ไม่ได้ ต้องให้ผู้ดูแลระบบถอน
        if (!uninstall.ForThisUser) {
            content.Children.Add(new TextBlock {
                Text = "OBTALIX ติดตั้งไว้สำหรับทุกคนในเครื่องนี้ — ต้องให้ผู้ดูแลระบบถอน " +
                       "(เปิด uninstall แบบ Run as administrator)",
                TextWrapping = TextWrapping.Wrap,
            });
            // The early return means no danger button or handler is created when this user cannot
            // uninstall.
            c.SetFooter(null, keep);   // ไม่มีอะไรจะถอน → ปุ่มเดียว
            return c;
        }

        content.Children.Add(GlassWindow.Label("จะเกิดขึ้น"));
        foreach (var item in new[] {
            "ออกจากระบบ และปลดเครื่องนี้ออกจากบัญชีบนเว็บ",
            "Revit ครั้งหน้าจะไม่โหลด OBTALIX",
            "ปิด Revit แล้ว Windows ลบโฟลเดอร์ add-in ให้",
        }) {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            var check = Icons.Shape("M5 12.5l4.5 4.5L19 7.5", 14, Arctic.Brush("Accent"));
            check.Margin = new Thickness(0, 0, 8, 0);
            check.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(check);
            line.Children.Add(new TextBlock { Text = item, TextWrapping = TextWrapping.Wrap });
            content.Children.Add(line);
        }

        // ค่าเริ่มต้น = ลบข้อมูลในเครื่องด้วย
        var data = new CheckBox { IsChecked = true, Margin = new Thickness(0, 14, 0, 0) };
        {
            var dataStack = new StackPanel();
            dataStack.Children.Add(new TextBlock {
                Text = "ลบข้อมูล OBTALIX ในเครื่องด้วย", FontWeight = FontWeights.Medium,
            });
            dataStack.Children.Add(new TextBlock {
                Text = "การเข้าสู่ระบบในหน้าต่างบทเรียน · แคช · การตั้งค่า · คลังโครงการ",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                TextWrapping = TextWrapping.Wrap,
            });
            data.Content = dataStack;
        }
        content.Children.Add(data);

        content.Children.Add(Parts.Gap(14));
        content.Children.Add(GlassWindow.Label("ไม่แตะ"));
        // KeptLibrary is shown in parentheses only when it is non-null; otherwise nothing is
        // inserted between the two fixed phrases.
        content.Children.Add(new TextBlock {
            Text = "โมเดลทุกไฟล์ · โฟลเดอร์คลังไฟล์ที่ซื้อ" +
                   (uninstall.KeptLibrary is { } kept ? " (" + kept + " — ลบเองได้)" : "") +
                   " · สิทธิ์ทดลองยังผูกกับบัญชี ติดตั้งใหม่ไม่ได้ทดลองใหม่",
            Foreground = Arctic.Brush("Muted"),
            TextWrapping = TextWrapping.Wrap,
        });

        var note = GlassWindow.Note("ใช้ Revit ต่อได้จนปิด · เปลี่ยนใจกด ยกเลิกการถอน ก่อนปิด Revit");
        var go = DangerButton("ถอนการติดตั้ง");
        go.Click += async (_, _) => {
            // Both buttons stay disabled while StartAsync runs, so the window cannot be closed and
            // the start cannot be triggered again mid-call.
            go.IsEnabled = keep.IsEnabled = false;
            // A non-null result means the start failed. `IsChecked == true` turns an unset (null)
            // checkbox state into false.
            if (await uninstall.StartAsync(data.IsChecked == true) is { } problem) {
                Parts.Problem(note, problem);   // ยังไม่ได้เริ่ม ลองใหม่ได้
                // Re-enabling both buttons lets the user retry or close, and started stays false,
                // so Show returns false if they close.
                go.IsEnabled = keep.IsEnabled = true;
            } else {
                // started is set before Close so that done returns true once ShowDialog returns in
                // Show.
                started = true;
                c.Close();
            }
        };
        c.SetFooter(note, keep, go);
        return c;
    }

    /// <summary>
    /// ปุ่ม destructive — ปุ่มหลักที่ไม่เป็นปุ่ม default และใช้สี Danger
    /// </summary>
    public static Button DangerButton(string text)
    {
        var b = GlassWindow.PrimaryButton(text);
        // Clearing IsDefault stops the Enter key from activating this destructive button, even
        // though it is built as a primary button.
        b.IsDefault = false;
        b.Background = Arctic.Brush("Danger");
        b.BorderBrush = Arctic.Brush("Danger");
        return b;
    }
}
