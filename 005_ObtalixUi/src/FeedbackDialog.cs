/*
 * Builds the feedback composer window. It offers two kinds of feedback, a description box, up to
 * three screenshot tiles, an optional log attachment, and a contact row that depends on whether an
 * account is signed in. All state lives in locals that closures inside Build capture: the list of
 * screenshot paths, and the sent and sending flags that gate input and the submit button.
 * Screenshots arrive through the add tile, Ctrl+V or drag and drop; each passes through
 * FeedbackRules.AddImages and then RefreshAttachments, which redraws the tiles. Submitting
 * validates a snapshot, awaits send, then either clears the kept draft and shows a receipt, or
 * keeps the draft for a retry.
 */
#pragma warning disable SA1513, IDE0028, IDE0300, IDE0305, SA1508, SA1116, SA1117
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obtalix.Core.Feedback;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;
using WpfImage = System.Windows.Controls.Image;

namespace Obtalix.Ui;

/// <summary>The composer. One body region, one saved description — swapping kinds clears nothing.</summary>
public static class FeedbackDialog
{
    /// <summary>
    /// Builds the composer and opens it with Window.Show, which does not block, so the call returns
    /// while the window is still open.
    /// </summary>
    public static void Show(
        FeedbackDraft draft,
        FeedbackWindowContext context,
        IntPtr owner,
        Func<FeedbackDraft, Task<ApiResult<string>>> send,
        Action<FeedbackDraft> keep) =>
        Build(draft, context, owner, send, keep).Show();

    /// <summary>
    /// Wires every control and handler but does not show the window, so callers decide how it
    /// opens. The send callback performs the upload. The keep callback receives the draft to
    /// remember, or null when nothing should be kept.
    /// </summary>
    internal static Window Build(
        FeedbackDraft draft,
        FeedbackWindowContext context,
        IntPtr owner,
        Func<FeedbackDraft, Task<ApiResult<string>>> send,
        Action<FeedbackDraft> keep)
    {
        // Makes one kind choice as a radio button with a title line and a muted description line.
        // Both choices share the group name "kind", so checking one unchecks the other, and each
        // Checked event later redraws the attachments.
        RadioButton Kind(string title, string description, bool on)
        {
            StackPanel body = new() { Margin = new Thickness(4, 0, 0, 0) };
            body.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Medium });
            body.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
            });
            RadioButton button = new()
            {
                Content = body,
                GroupName = "kind",
                IsChecked = on,
                Margin = new Thickness(0, 0, 0, 8),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            return button;
        }

        GlassWindow glass = new(
            "คำแนะนำ",
            "แจ้งปัญหาการใช้งาน หรือเสนอแนวทางให้ OBTALIX พัฒนาต่อ",
            "M3 4h12v9H8l-4 3v-3H3z M9 10h12v8h-2v3l-3-3H9z",
            width: 660,
            height: 820,
            owner: owner);
        glass.Window.MinWidth = 560;
        glass.Window.MinHeight = 600;

        // Starts from the saved draft's screenshots but drops any path whose file no longer
        // exists, so a stale draft never shows a broken tile. This list holds paths inside the
        // image folder and is what every draft snapshot copies.
        List<string> images = draft.Images.Where(File.Exists).ToList();
        // Set only after a successful send. After that, paste and drop are ignored and closing the
        // window keeps no draft.
        bool sent = false;
        // True only while the send call is awaited. RefreshAttachments reads it to disable the
        // submit button, which blocks a second concurrent send.
        bool sending = false;

        RadioButton problem = Kind(
            "แจ้งปัญหาการใช้งาน",
            "error · ผลไม่ถูกต้อง · ใช้งานยาก",
            draft.Kind == FeedbackKind.Problem);
        RadioButton idea = Kind(
            "เสนอแนวทางร่วมกันพัฒนา",
            "ปรับคำสั่งที่มี · อยากได้คำสั่งใหม่ · ไอเดียอื่น ๆ",
            draft.Kind == FeedbackKind.Idea);

        // Multi-line description capped at 5000 characters. It receives focus on load and whenever
        // validation fails.
        TextBox body = new()
        {
            Text = draft.Body,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 150,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 5000,
        };
        AutomationProperties.SetName(body, "รายละเอียด");

        WrapPanel thumbs = new();
        // Shows the reason a screenshot was skipped or a paste failed. It stays collapsed while
        // there is nothing to say.
        TextBlock pictureNote = GlassWindow.Note(string.Empty);
        pictureNote.Visibility = Visibility.Collapsed;

        // The log checkbox is meaningful only for problem reports; RefreshAttachments hides it
        // when the idea kind is selected, though its checked state is still read into the draft.
        CheckBox log = new()
        {
            IsChecked = draft.AttachLog,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        TextBlock logLabel = new();
        logLabel.Inlines.Add(new Run("แนบ log ล่าสุดของ OBTALIX "));
        logLabel.Inlines.Add(new Run("(มีชื่อวิว/ไฟล์ — เอาออกได้)")
        {
            Foreground = Arctic.Brush("Muted"),
            FontSize = 12,
        });
        log.Content = logLabel;

        StackPanel versions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        versions.Children.Add(Icons.Shape("M5 12.5l4.5 4.5L19 7.5", 14, Arctic.Brush("Accent"), 2.2));
        versions.Children.Add(new TextBlock
        {
            Text = context.Versions.Text,
            FontSize = 12,
            Foreground = Arctic.Brush("Muted"),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        versions.Children.Add(new TextBlock
        {
            Text = "แนบเสมอ",
            FontSize = 11,
            Foreground = Arctic.Brush("Disabled"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        StackPanel attached = new();
        attached.Children.Add(log);
        attached.Children.Add(versions);

        // Contact text is capped at 190 characters.
        TextBox contact = new() { Text = draft.Contact, MaxLength = 190 };
        AutomationProperties.SetName(contact, "ติดต่อกลับ");
        // The hint shares the grid cell with the contact box and sits over it as a placeholder.
        // IsHitTestVisible is false so clicks pass through to the text box underneath.
        TextBlock contactHint = new()
        {
            Text = "อีเมล หรือ Line ID",
            Foreground = Arctic.Brush("Disabled"),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Grid contactBox = new();
        contactBox.Children.Add(contact);
        contactBox.Children.Add(contactHint);
        contact.TextChanged += (_, _) => contactHint.Visibility =
            contact.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Sets the starting visibility, because TextChanged fires only on later edits and a
        // restored draft may already hold contact text.
        contactHint.Visibility = contact.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        UIElement contactRow;
        // A signed-in account replaces the contact field with a note naming the account. The
        // contact box is then never shown, but its text, possibly restored from the draft, is
        // still read into each snapshot.
        if (context.AccountName is { } signedIn)
        {
            Border signedInNote = new()
            {
                Background = Arctic.Brush("SuccessSoft"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 8, 12, 8),
                Child = new TextBlock
                {
                    Text = "ส่งในชื่อ " + signedIn + " · ตอบกลับทางอีเมลบัญชี",
                    Foreground = Arctic.Brush("Success"),
                    FontSize = 12.5,
                },
            };
            contactRow = signedInNote;
        }
        else
        {
            StackPanel row = new();
            row.Children.Add(GlassWindow.Label("ติดต่อกลับ (ไม่บังคับ) — ยังไม่ได้เข้าสู่ระบบ"));
            row.Children.Add(contactBox);
            contactRow = row;
        }

        StackPanel form = new();
        form.Children.Add(problem);
        form.Children.Add(idea);
        form.Children.Add(Parts.Gap(6));
        form.Children.Add(GlassWindow.Label("รายละเอียด"));
        form.Children.Add(body);
        form.Children.Add(Parts.Gap(12));
        form.Children.Add(GlassWindow.Label($"ภาพหน้าจอ (สูงสุด {3} ภาพ) — กด + หรือวางด้วย Ctrl+V"));
        form.Children.Add(thumbs);
        form.Children.Add(pictureNote);
        form.Children.Add(Parts.Gap(12));
        form.Children.Add(Parts.Card(new Border { Padding = new Thickness(8, 2, 8, 2), Child = attached }));
        form.Children.Add(Parts.Gap(12));
        form.Children.Add(contactRow);

        ScrollViewer scroll = new() { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        glass.Body = scroll;
        TextBlock note = GlassWindow.Note("ส่งไม่ได้ = เก็บร่างไว้ในเครื่อง ลองส่งใหม่ได้");
        WpfButton submit = GlassWindow.PrimaryButton("ส่ง");
        // Not the default button, so Enter inside the multi-line description inserts a newline
        // instead of sending.
        submit.IsDefault = false;

        // Snapshots the form as a draft. The kind is Idea only when that radio is checked and
        // falls back to Problem otherwise. The images are copied with ToList so later edits to the
        // live list do not alter a draft that has already been handed out.
        FeedbackDraft Current() => new(
            idea.IsChecked == true ? FeedbackKind.Idea : FeedbackKind.Problem,
            body.Text,
            contact.Text,
            images.ToList(),
            log.IsChecked == true);

        // Redraws the attachment area from the current state and is called after every change. It
        // rebuilds one tile per image, each with a remove action that drops its own path and
        // redraws again. It adds the add tile while fewer than three images are held; with two
        // images there are two tiles plus the add tile, with three there are none. It enables
        // submit unless a send is in flight.
        void RefreshAttachments()
        {
            log.Visibility = problem.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            thumbs.Children.Clear();
            foreach (string image in images.ToList())
            {
                thumbs.Children.Add(Thumb(image, () =>
                {
                    images.Remove(image);
                    RefreshAttachments();
                }));
            }

            if (images.Count < 3)
            {
                WpfButton add = AddTile();
                add.Click += (_, _) => BrowseImages();
                thumbs.Children.Add(add);
            }

            submit.IsEnabled = !sending;
        }

        // Adds picked or dropped files. AddImages receives the current list, the new paths and a
        // size lookup, and returns the full list it keeps plus an optional message about what was
        // left out. Only paths that are kept but not already held are new; each is copied into the
        // image folder under a unique name, and the copy's path, not the source path, is what the
        // list stores.
        void Take(IEnumerable<string> paths)
        {
            (IReadOnlyList<string> kept, string? skipped) = FeedbackRules.AddImages(
                images,
                paths,
                path => new FileInfo(path).Length);
            foreach (string source in kept.Except(images).ToList())
            {
                string target = Unique(context.ImageFolder, Path.GetFileName(source));
                File.Copy(source, target);
                images.Add(target);
            }

            pictureNote.Text = skipped ?? string.Empty;
            pictureNote.Visibility = skipped == null ? Visibility.Collapsed : Visibility.Visible;
            RefreshAttachments();
        }

        void BrowseImages()
        {
            // Filters to png, jpg, jpeg and webp files and allows several at once. The selection
            // goes through Take, so the same rules and copying apply as for drops.
            OpenFileDialog pick = new()
            {
                Title = "เลือกภาพหน้าจอ",
                Filter = "ภาพ (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
                Multiselect = true,
            };
            if (pick.ShowDialog(glass.Window) == true)
            {
                Take(pick.FileNames);
            }
        }

        #pragma warning disable SA1615
        // Handles Ctrl+V on the window's tunnelling preview event, before any focused text box
        // sees it. Any extra modifier, such as Ctrl+Shift+V, is ignored. The event is marked
        // handled only when an image or a file list was pasted, so pasting ordinary text into the
        // fields still works.
        glass.Window.PreviewKeyDown += (_, e) =>
        {
            if (sent || e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }

            try
            {
                // A bitmap on the clipboard is saved as a PNG named by the current time. If a file
                // with that name exists, Unique adds a numeric suffix, as with two pastes in the
                // same second.
                if (Clipboard.ContainsImage() &&
                    Clipboard.GetImage() is { } source)
                {
                    string target = Unique(
                        context.ImageFolder,
                        $"paste-{DateTime.Now:yyyyMMdd-HHmmss}.png");
                    Directory.CreateDirectory(context.ImageFolder);
                    using (FileStream stream = File.Create(target))
                    {
                        PngBitmapEncoder encoder = new();
                        encoder.Frames.Add(BitmapFrame.Create(source));
                        encoder.Save(stream);
                    }

                    (IReadOnlyList<string> kept, string? skipped) = FeedbackRules.AddImages(
                        images,
                        new[] { target },
                        path => new FileInfo(path).Length);
                    images.Clear();
                    images.AddRange(kept);
                    pictureNote.Text = skipped ?? string.Empty;
                    pictureNote.Visibility = skipped == null ? Visibility.Collapsed : Visibility.Visible;
                    RefreshAttachments();
                    e.Handled = true;
                }
                else if (Clipboard.ContainsFileDropList())
                {
                    Take(Clipboard.GetFileDropList().Cast<string>());
                    e.Handled = true;
                }
            }
            catch (Exception exception) when (
                exception is IOException or ExternalException or UnauthorizedAccessException)
            {
                pictureNote.Text = "วางภาพไม่ได้ — ลองกด + แล้วเลือกไฟล์แทน";
                pictureNote.Visibility = Visibility.Visible;
            }
        };

        glass.Window.AllowDrop = true;
        // Accepts files dropped anywhere on the window unless the feedback was already sent. Take
        // may copy some files before one fails, so the catch redraws the tiles to show whatever
        // was added.
        glass.Window.Drop += (_, e) =>
        {
            if (!sent && e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                try
                {
                    Take(files);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException)
                {
                    pictureNote.Text = "วางภาพไม่ได้ — ลองกด + แล้วเลือกไฟล์แทน";
                    pictureNote.Visibility = Visibility.Visible;
                    RefreshAttachments();
                }
            }
        };

        // Switching kind redraws the tiles so the log checkbox shows or hides. Nothing the user
        // typed or attached is cleared.
        problem.Checked += (_, _) => RefreshAttachments();
        idea.Checked += (_, _) => RefreshAttachments();

        // Validation runs first: a non-null reason from WhyNot is shown in the footer note and
        // focus returns to the description. Otherwise sending is set and the tiles redrawn before
        // the await, which disables the button for the whole round trip. On success the kept draft
        // is cleared and the receipt replaces the form. On failure the snapshot is kept, the
        // button invites a retry, and the message depends on whether the error was Offline or
        // another error; the server message is used when one is given.
        submit.Click += async (_, _) =>
        {
            FeedbackDraft current = Current();
            string? why = FeedbackRules.WhyNot(current);
            if (why != null)
            {
                Parts.Problem(note, why);
                body.Focus();
                return;
            }

            sending = true;
            submit.Content = "กำลังส่ง…";
            note.Text = string.Empty;
            RefreshAttachments();
            ApiResult<string> result = await send(current);
            sending = false;
            if (result.Ok)
            {
                sent = true;
                keep(null);
                ShowReceipt(glass, result.Value!, context, contact.Text, owner, send, keep);
            }
            else
            {
                keep(current);
                submit.Content = "ลองส่งอีกครั้ง";
                Parts.Problem(note, result.Error == ApiError.Offline
                    ? "ยังส่งไม่ได้ — ติดต่อเว็บไม่ได้ · เก็บร่างไว้แล้ว ลองส่งใหม่ได้"
                    : "ยังส่งไม่ได้ — " + (result.Message ?? "เว็บตอบผิดพลาด") + " · เก็บร่างไว้แล้ว");
                RefreshAttachments();
            }
        };

        #pragma warning disable SA1313
        // Closing without a successful send keeps the current form as the draft, or null when it
        // is blank, so an empty window never leaves an empty draft behind.
        glass.Window.Closing += (_, _) =>
        {
            if (sent)
            {
                return;
            }

            FeedbackDraft current = Current();
            keep(current.IsBlank ? null : current);
        };
        #pragma warning restore SA1313

        glass.SetFooter(note, submit);
        // Builds the first set of tiles and the log visibility from the restored draft before the
        // window appears.
        RefreshAttachments();
        glass.Window.Loaded += (_, _) => body.Focus();
        #pragma warning restore SA1615
        return glass.Window;
    }

    /// <summary>
    /// Replaces the form body and footer with a confirmation showing the returned reference number.
    /// The wording depends on whether a reply channel exists: with no account and a blank or
    /// whitespace-only contact, it only thanks the user; otherwise it promises a reply through the
    /// given channel.
    /// </summary>
    private static void ShowReceipt(
        GlassWindow glass,
        string number,
        FeedbackWindowContext context,
        string contact,
        IntPtr owner,
        Func<FeedbackDraft, Task<ApiResult<string>>> send,
        Action<FeedbackDraft> keep)
    {
        StackPanel receipt = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 420,
        };
        receipt.Children.Add(new Border
        {
            Width = 60,
            Height = 60,
            CornerRadius = new CornerRadius(30),
            Background = Arctic.Brush("SuccessSoft"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Icons.Shape("M5 12.5l4.5 4.5L19 7.5", 28, Arctic.Brush("Success"), 2.6),
        });
        receipt.Children.Add(new TextBlock
        {
            Text = "ส่งถึงทีม OBTALIX แล้ว",
            FontSize = 18,
            FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 6),
        });

        TextBlock line = new()
        {
            FontSize = 13,
            Foreground = Arctic.Brush("Muted"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        line.Inlines.Add(new Run("เลขที่เรื่อง "));
        line.Inlines.Add(new Run(number)
        {
            FontWeight = FontWeights.Medium,
            Foreground = Arctic.Brush("Text"),
        });
        line.Inlines.Add(new Run(context.AccountName == null && contact.Trim().Length == 0
            ? " · ขอบคุณที่ช่วยให้ OBTALIX ดีขึ้น"
            : " · เราจะตอบกลับทางช่องติดต่อที่ให้ไว้"));
        receipt.Children.Add(line);
        glass.Body = receipt;

        // Opens a fresh composer from the empty draft with the same context and callbacks. If
        // closing the glass closes this same window, the Closing handler sees sent set and keeps
        // nothing.
        WpfButton again = GlassWindow.SecondaryButton("ส่งเรื่องใหม่", false);
        again.Click += (_, _) =>
        {
            glass.Close();
            Show(FeedbackDraft.Empty, context, owner, send, keep);
        };
        glass.SetFooter(null, again);
    }

    /// <summary>
    /// Returns a path in the folder that no existing file uses, creating the folder first. If
    /// "shot.png" exists it tries "shot-2.png", then "shot-3.png", and so on; the suffix is always
    /// built from the original name, never stacked.
    /// </summary>
    private static string Unique(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, name);
        int n = 2;
        while (File.Exists(target))
        {
            target = Path.Combine(
                folder,
                $"{Path.GetFileNameWithoutExtension(name)}-{n}{Path.GetExtension(name)}");
            n++;
        }

        return target;
    }

    /// <summary>
    /// Builds a 104 by 70 tile with a remove button in its top-right corner.
    /// </summary>
    private static FrameworkElement Thumb(string path, Action remove)
    {
        WpfImage image = new() { Stretch = Stretch.UniformToFill, Width = 104, Height = 70 };
        try
        {
            BitmapImage source = new();
            source.BeginInit();
            // OnLoad reads the whole image during EndInit instead of holding the file open.
            // Decoding at 208 pixels wide, twice the tile width, keeps memory small for large
            // screenshots.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.DecodePixelWidth = 208;
            source.UriSource = new Uri(path);
            source.EndInit();
            image.Source = source;
        }
        catch (Exception)
        {
            // An unreadable picture still gets its tile — the file can be taken off.
        }

        // The remove button uses the round template so it draws only a filled circle with the
        // centred icon, with no default button chrome.
        WpfButton cross = new()
        {
            Content = Icons.Shape("M6 6l12 12 M18 6L6 18", 9, Brushes.White, 2.4),
            Width = 20,
            Height = 20,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = Round(new SolidColorBrush(Color.FromArgb(176, 15, 39, 64))),
            ToolTip = "เอาภาพออก",
        };
        AutomationProperties.SetName(cross, "เอาภาพออก");
        cross.Click += (_, _) => remove();

        // The tile's tooltip is the file name alone, without the folder.
        Grid tile = new()
        {
            Width = 104,
            Height = 70,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = Path.GetFileName(path),
        };
        tile.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1),
            Child = image,
        });
        tile.Children.Add(cross);
        return tile;
    }

    /// <summary>
    /// Builds the add tile as a button whose template is a plain rounded border around its content,
    /// so it matches the size and corners of the image tiles.
    /// </summary>
    private static WpfButton AddTile()
    {
        StackPanel content = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = "+",
            FontSize = 20,
            Foreground = Arctic.Brush("Accent"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = "เพิ่มภาพ",
            FontSize = 11.5,
            Foreground = Arctic.Brush("Muted"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        FrameworkElementFactory surface = new(typeof(Border));
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        surface.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        surface.SetValue(Border.BorderBrushProperty, Arctic.Brush("Hairline"));
        surface.SetValue(Border.BackgroundProperty, Arctic.Brush("Field"));
        surface.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

        WpfButton tile = new()
        {
            Content = content,
            Width = 104,
            Height = 70,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = new ControlTemplate(typeof(WpfButton)) { VisualTree = surface },
        };
        AutomationProperties.SetName(tile, "เพิ่มภาพ");
        return tile;
    }

    /// <summary>
    /// Returns a button template that draws only a rounded border filled with the given brush and
    /// centres the button's content inside it. Because the template defines no triggers, the button
    /// gets no built-in hover or pressed look.
    /// </summary>
    private static ControlTemplate Round(Brush fill)
    {
        FrameworkElementFactory surface = new(typeof(Border));
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        surface.SetValue(Border.BackgroundProperty, fill);
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        surface.AppendChild(presenter);
        return new ControlTemplate(typeof(WpfButton)) { VisualTree = surface };
    }
}
