/*
 * Provides a static hub that reports window render and backdrop events, and builds a modal sign-in
 * dialog. Show builds the dialog through Build, runs it modally, then reads the outcome through
 * the done delegate. That delegate reads a local flag, which the sign-in button's handler sets
 * only when signIn returns null. Build returns the window unshown and can take an initial problem
 * text to display when it opens.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

public static class Shown
{
    /// <summary>
    /// Raised with the window's title, only for windows passed to Track.
    /// </summary>
    public static event Action<string> Rendered;

    /// <summary>(title, "" when usable | failure) — reports whether this glass window actually painted over the desktop.</summary>
    public static event Action<string, string> Backdrop;

    /// <summary>
    /// The null-conditional invoke makes a report with no subscribers a no-op.
    /// </summary>
    internal static void ReportBackdrop(string title, string failure) => Backdrop?.Invoke(title, failure);

    /// <summary>
    /// Each call adds another handler, so tracking one window twice raises Rendered twice.
    /// </summary>
    internal static void Track(Window window) =>
        window.ContentRendered += (_, _) => Rendered?.Invoke(window.Title);
}

public static class SignInDialog
{
    /// <summary>
    /// Blocks until the dialog closes, and returns true only when signIn completed with a null
    /// error.
    /// </summary>
    public static bool Show(IntPtr owner, Uri website,
                            Func<string, string, Task<string>> signIn, Action<Uri> openInBrowser)
    {
        var glass = Build(owner, website, signIn, openInBrowser, out var done);
        glass.Window.ShowDialog();
        return done();
    }

    internal static GlassWindow Build(IntPtr owner, Uri website,
                                      Func<string, string, Task<string>> signIn, Action<Uri> openInBrowser,
                                      out Func<bool> done, string problem = null)
    {
        var glass = new GlassWindow("เข้าสู่ระบบ", $"บัญชีเดียวกับ {website.Host}",
            "M11 3a8 8 0 1 0 0.01 0z M3 11h16 M11 3c-3 3.6-3 12.4 0 16 M11 3c3 3.6 3 12.4 0 16 M14 17l4.5-2.2 4.5 2.2v4.6L18.5 24 14 21.6z M14 17l4.5 2.2 4.5-2.2 M18.5 19.2V24",
            width: 440, height: 560, owner: owner, drawsBackdrop: false);
        glass.Window.ResizeMode = ResizeMode.NoResize;
        var ok = false;
        // The lambda captures the local ok, so a later assignment from the click handler is
        // visible through done after ShowDialog returns.
        done = () => ok;

        var email = new TextBox();
        var password = new PasswordBox();
        var note = GlassWindow.Note(string.Empty);
        note.Margin = new Thickness(0, 8, 0, 0);
        // Applied before any click, so the dialog opens already showing this problem.
        if (problem is not null) Parts.Problem(note, problem);

        var go = GlassWindow.PrimaryButton("เข้าสู่ระบบ");
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        go.Margin = new Thickness(0, 16, 0, 0);

        var links = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 13,
                                    Margin = new Thickness(0, 14, 0, 0), Foreground = Arctic.Brush("Muted") };
        // Relative resolution: a website path ending in a slash keeps its last segment, while one
        // without the slash has that segment replaced by the new name.
        links.Inlines.Add(WebLink("ลืมรหัสผ่าน", () => openInBrowser(new Uri(website, "forgot-password"))));
        links.Inlines.Add(new System.Windows.Documents.Run("  ·  ยังไม่มีบัญชี? "));
        links.Inlines.Add(WebLink("สมัคร", () => openInBrowser(new Uri(website, "register"))));

        var body = new StackPanel { Margin = new Thickness(8, 4, 8, 0) };
        var card = new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(14), Background = Arctic.Brush("SoftStrong"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock { Text = "KS", FontSize = 20, FontWeight = FontWeights.Medium,
                                    Foreground = Arctic.Brush("Accent"), HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center },
        };
        body.Children.Add(card);
        body.Children.Add(new TextBlock { Text = "เข้าสู่ระบบ OBTALIXSKILL", FontSize = 18, FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 2) });
        body.Children.Add(new TextBlock { Text = $"ใช้อีเมลและรหัสผ่านเดียวกับ {website.Host}",
            Foreground = Arctic.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18) });
        body.Children.Add(Parts.Field("อีเมล", email));
        body.Children.Add(Parts.Gap(12));
        body.Children.Add(Parts.Field("รหัสผ่าน", password));
        body.Children.Add(note);
        body.Children.Add(go);
        body.Children.Add(links);
        glass.Body = body;
        glass.SetFooter(null);

        go.Click += async (_, _) =>
        {
            // Disabling the button stops a second sign-in from starting while the first is
            // awaited.
            go.IsEnabled = false;
            note.Text = "กำลังเข้าสู่ระบบ…";
            note.Foreground = Arctic.Brush("Muted");
            try
            {
                // A null result means success, and any other string is shown as the error.
                var error = await signIn(email.Text, password.Password);
                // The early return still runs finally, but the window is already closing.
                if (error is null) { ok = true; glass.Close(); return; }
                Parts.Problem(note, error);
                // Only a returned error clears the password; an exception leaves both fields as
                // typed.
                password.Clear();
                password.Focus();
            }
            catch (Exception ex)
            {
                Parts.Problem(note, $"เข้าสู่ระบบไม่สำเร็จ: {ex.Message}");
            }
            finally { go.IsEnabled = true; }
        };

        // Focus is set on Loaded because the text box has no visual tree before the window loads.
        glass.Window.Loaded += (_, _) => email.Focus();
        return glass;
    }

    private static System.Windows.Documents.Hyperlink WebLink(string text, Action click)
    {
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text))
        {
            Foreground = Arctic.Brush("Accent"),
            TextDecorations = null,
        };
        link.Click += (_, _) => click();
        return link;
    }
}
