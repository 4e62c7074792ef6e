/*
 * Shows a modal dialog for a library of companies (names, address, phone, email, tax ID and logo)
 * that is stored in a FileCompanyLibrary. Show builds the window through Build, shows it modally,
 * and then asks a closure which company was on screen when it closed. Panel keeps a local copy of
 * the list and a `current` company. These are shared by the local functions RebuildList,
 * RebuildForm and Rebuild. Every action (pick, add, delete, save, apply, set logo) first changes
 * `current` or the list and then redraws both halves. Load reads logo images for the preview.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obtalix.Core.Estimate;
using Obtalix.Ui.Theme;
using Microsoft.Win32;
using static Obtalix.Ui.Theme.GlassWindow;

namespace Obtalix.Ui;

/// <summary>
/// <b>คลังบริษัท</b> — ข้อมูลบริษัท (ชื่อ · ที่อยู่ · โทร · อีเมล · เลขภาษี · โลโก้) บนหัวรายงาน BOQ
/// <para>กรอกครั้งเดียว เก็บในที่เดียว เรียกมาวางหัว BOQ ทุกโครงการ</para></summary>
public static class CompanyWindow
{
    /// <summary><paramref name="select"/> คือบริษัทที่ใช้อยู่แล้ว — ให้กรอบเปิดที่นั่น
    /// คืน id ของบริษัทที่แสดงอยู่ตอนปิดกรอบ; ถ้าบริษัทนั้นไม่มีในคลัง (ยังไม่บันทึก/ถูกลบ) คืน null</summary>
    public static Guid? Show(FileCompanyLibrary library, Guid? select, Window owner)
    {
        // An empty handle is passed here because the WPF Owner is set on the next line. `chosen`
        // is only a closure and must be called after the dialog closes.
        var win = Build(library, select, System.IntPtr.Zero, out var chosen);
        win.Owner = owner;
        win.ShowDialog();
        // ShowDialog blocks until the window closes, so `chosen` reads the company that was on
        // screen at close time.
        return chosen();
    }

    /// <summary>ตัวสร้างกรอบ — แยกจาก <see cref="Show"/> เพื่อให้เทสตรวจได้</summary>
    internal static Window Build(FileCompanyLibrary library, Guid? select, nint owner,
        out System.Func<Guid?> chosen)
    {
        // This is declared before the closures so that `chosen` can capture it. Panel assigns it
        // through its out parameter.
        System.Func<Company?> shown;
        var glass = new GlassWindow("คลังบริษัท",
            "ข้อมูลบริษัทบนหัวรายงาน BOQ · กรอกครั้งเดียวใช้ทุกโครงการ · เพิ่มได้หลายบริษัท",
            "M3 8h18v12H3z M5 4h14v4 M9 13h6", 980, 800, owner);

        var status = Note(string.Empty);
        // The owner is passed as a lambda, so the file dialog gets the live window at click time.
        glass.Body = Panel(library, select, status, () => glass.Window, out shown);

        chosen = () =>
        {
            var c = shown();
            // This returns null when nothing is shown. It also returns null when the shown company
            // is not in the library, for example a company added with + but never saved, or one
            // that was deleted.
            return c is null || library.Find(c.Id) is null ? null : c.Id;
        };
        var use = PrimaryButton("ใช้บริษัทนี้");
        // The button only closes the window. The selection is read afterwards through `chosen`.
        use.Click += (_, _) => glass.Close();
        status.VerticalAlignment = VerticalAlignment.Center;
        glass.SetFooter(status, [use]);
        return glass.Window;
    }


    /// <summary>เนื้อหาคลังบริษัท — <b>รายการ + ฟอร์ม</b> (เลือก · เพิ่ม · ลบ · แก้ · ตั้งโลโก้)</summary>
    /// <param name="use">กด <b>ใช้กับโครงการนี้</b> → ส่งบริษัทที่เลือก (หมวด ข้อมูลโครงการ ใช้);
    /// ไม่ส่งมา = ไม่มีปุ่มนี้</param>
    internal static FrameworkElement Panel(FileCompanyLibrary library, Guid? select, TextBlock status,
                                           System.Func<Window?> owner, out System.Func<Company?> shown,
                                           System.Action<Company>? use = null)
    {
        // This local list can also hold unsaved companies added with the + button. If `select` is
        // null or not found, the first company is taken. If the library is empty, `current` starts
        // as null.
        var companies = library.List().ToList();
        // หยิบแถวที่ «ใช้อยู่» — ไม่งั้นกรอบติ๊ก *รายการแรก* ให้ ทั้งที่หัว BOQ ใช้บริษัทอื่น
        Company? current = companies.FirstOrDefault(c => c.Id == select) ?? companies.FirstOrDefault();

        var list = new StackPanel();
        var form = new StackPanel();

        var add = SecondaryButton("+ เพิ่มบริษัท", false);
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        add.Margin = new Thickness(0, 0, 0, 8);
        add.Click += (_, _) =>
        {
            // The new company gets a fresh Guid and a placeholder name. It lives only in the local
            // list until Save or Apply writes it to the library.
            current = new Company(System.Guid.NewGuid(), "บริษัทใหม่", "", "", "", "", "", "");
            companies.Add(current);
            RebuildList();
            RebuildForm();
            status.Text = "กรอกข้อมูลแล้วกด บันทึก";
        };

        var left = new DockPanel { Width = 300, Margin = new Thickness(0, 0, 16, 0) };
        DockPanel.SetDock(add, Dock.Top);
        left.Children.Add(add);
        left.Children.Add(new Border
        {
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4),
            Child = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        });

        // ซ้าย = รายการ — ขวา = ฟอร์ม
        var right = new DockPanel();
        // The left panel is docked left. The last child, the form's ScrollViewer, fills the
        // remaining space.
        DockPanel.SetDock(left, Dock.Left);
        right.Children.Add(left);
        right.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // The closure captures the variable itself, so it returns whatever `current` holds when it
        // is called, not the starting value.
        shown = () => current;
        RebuildList();
        RebuildForm();
        return right;

        void RebuildList()
        {
            // The list is rebuilt in full each time, so the highlighted row always follows
            // `current`.
            list.Children.Clear();
            foreach (var c in companies)
            {
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = c.NameTh, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
                if (c.NameEn.Length > 0)
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = c.NameEn, FontSize = 11.5, Foreground = Arctic.Brush("Muted"),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                }

                var trash = new Button
                {
                    Style = Arctic.Style("Kh.Button.Icon"), Width = 30, Height = 30,
                    Content = Icons.Shape("M5 7h14 M10 7V4h4v3 M7 7l1 13h8l1-13", 15, Arctic.Brush("Danger"), 1.6),
                    ToolTip = "ลบบริษัทนี้",
                    VerticalAlignment = VerticalAlignment.Center
                };
                // บอก «ลบ [ชื่อ]» แทนปุ่มสีแดงล้วน
                AutomationProperties.SetName(trash, "ลบ " + c.NameTh);
                // The click handler captures this row's company as the one to delete.
                var gone = c;
                trash.Click += (_, _) =>
                {
                    library.Delete(gone.Id);
                    // The list is reloaded straight from the library after the delete.
                    companies = library.List().ToList();
                    // The selection moves only when the deleted company was the selected one. It
                    // then falls to the first remaining company, or to null if none is left.
                    if (current?.Id == gone.Id)
                    {
                        current = companies.FirstOrDefault();
                    }

                    RebuildList();
                    RebuildForm();
                    status.Text = "ลบ " + gone.NameTh + " แล้ว";
                };

                var pick = new Button
                {
                    Content = stack, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(10, 6, 4, 6), Margin = new Thickness(0, 1, 0, 1),
                    Background = c.Id == current?.Id ? Arctic.Brush("Soft") : Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Template = BoqWindow.Bare(),
                    Cursor = Cursors.Hand
                };
                var chosen = c;
                // Picking a row rebuilds the form from that company's stored values. Any typed but
                // unsaved edits in the form are dropped.
                pick.Click += (_, _) => { current = chosen; RebuildList(); RebuildForm(); };

                // ปุ่ม ลบ อยู่ข้างชื่อ (Dock Right) ให้เห็นชื่อ + ถัง
                var row = new DockPanel();
                DockPanel.SetDock(trash, Dock.Right);
                row.Children.Add(trash);
                row.Children.Add(pick);
                list.Children.Add(new Border
                {
                    Background = c.Id == current?.Id ? Arctic.Brush("Soft") : Brushes.Transparent,
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(0, 0, 4, 0),
                    Child = row
                });
            }

            // When the list is empty, this hint text replaces the rows.
            if (companies.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "ยังไม่มีบริษัท — กด + เพิ่มบริษัท", Foreground = Arctic.Brush("Muted"),
                    Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap
                });
            }
        }

        void RebuildForm()
        {
            form.Children.Clear();
            // With no current company, the form stays empty and none of the fields or buttons
            // below are built.
            if (current is null)
            {
                return;
            }

            // `editing` pins the company this form was built from. Collect copies it with the
            // field values from the text boxes.
            var editing = current;
            var nameTh = Box("ชื่อบริษัท (ไทย)", editing.NameTh);
            var nameEn = Box("ชื่อภาษาอังกฤษ", editing.NameEn);
            var address = Box("ที่อยู่", editing.Address, multi: true);
            var phone = Box("โทร", editing.Phone);
            var email = Box("อีเมล / เว็บไซต์", editing.Email);
            var tax = Box("เลขประจำตัวผู้เสียภาษี (13 หลัก)", editing.TaxId);

            form.Children.Add(new TextBlock { Text = "โลโก้", FontSize = 12, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 10, 0, 3) });
            var logoRow = new StackPanel { Orientation = Orientation.Horizontal };
            var preview = new Image { Height = 56, MaxWidth = 220, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0) };
            // The library may return no path. In that case a placeholder text is shown instead of
            // the preview image.
            var path = library.LogoPath(editing);
            if (path is not null)
            {
                // Load returns null for an unreadable image, which leaves the preview blank rather
                // than throwing.
                preview.Source = Load(path);
            }

            logoRow.Children.Add(new Border
            {
                BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6), MinWidth = 120,
                Child = path is not null ? preview : new TextBlock { Text = "ยังไม่มีโลโก้", Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center }
            });
            var pick = SecondaryButton("เลือกไฟล์โลโก้…", false);
            pick.VerticalAlignment = VerticalAlignment.Center;
            pick.Click += (_, _) =>
            {
                var dlg = new OpenFileDialog
                {
                    Filter = "ภาพ (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                    Title = "เลือกโลโก้บริษัท"
                };
                // Cancelling the file dialog changes nothing.
                if (dlg.ShowDialog(owner()) != true)
                {
                    return;
                }

                try
                {
                    // Collect captures the text currently typed, so unsaved edits are kept in the
                    // company that SetLogo returns.
                    current = library.SetLogo(Collect(), dlg.FileName);
                }
                catch (System.Exception x) when (x is System.IO.IOException or System.UnauthorizedAccessException)
                {
                    // A picked file that cannot be read is not taken as the logo.
                    status.Text = "อ่านไฟล์โลโก้ไม่ได้";
                    return;
                }
                // The result is saved and everything is rebuilt, so the list and the form show the
                // new logo.
                library.Save(current);
                Rebuild();
                status.Text = "เปลี่ยนโลโก้แล้ว";
            };
            logoRow.Children.Add(pick);
            form.Children.Add(logoRow);

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var save = PrimaryButton("บันทึก");
            // With IsDefault false, pressing Enter inside a text box does not trigger this button.
            save.IsDefault = false;
            actions.Children.Add(save);
            if (use is not null)
            {
                var apply = SecondaryButton("ใช้กับโครงการนี้", false);
                apply.Margin = new Thickness(8, 0, 0, 0);
                apply.ToolTip = "เติม ชื่อบริษัท และ รายละเอียดบริษัท ในหมวด ข้อมูลโครงการ";
                // Apply follows the same path as Save: validate, save, make it current. It then
                // hands the company to the `use` callback and rebuilds.
                apply.Click += (_, _) =>
                {
                    var company = Collect();
                    var problem = company.Problem();
                    if (problem is not null)
                    {
                        // A validation problem is written to the status line, and nothing is saved
                        // or applied.
                        Parts.Problem(status, problem);
                        return;
                    }

                    library.Save(company);
                    current = company;
                    use(company);
                    Rebuild();
                    // The foreground is set back to Muted before the success message is written.
                    status.Foreground = Arctic.Brush("Muted");
                    status.Text = "ใช้ " + company.NameTh + " กับโครงการนี้ (กดบันทึกของหน้าต่างเพื่อเก็บลง Revit)";
                };
                actions.Children.Add(apply);
            }

            actions.Margin = new Thickness(0, 0, 0, 4);
            // The actions row is built after the fields but is inserted at index 0, so the buttons
            // sit above the fields.
            form.Children.Insert(0, actions);
            save.Click += (_, _) =>
            {
                var company = Collect();
                var problem = company.Problem();
                if (problem is not null)
                {
                    Parts.Problem(status, problem);
                    return;
                }

                library.Save(company);
                current = company;
                Rebuild();
                status.Foreground = Arctic.Brush("Muted");
                status.Text = "บันทึก " + company.NameTh + " แล้ว";
            };

            // Each field is trimmed, so a value of only spaces becomes empty. LogoFile is taken
            // from `current` when there is one, so a logo set through SetLogo is not replaced by
            // the older value held in `editing`.
            Company Collect() => editing with
            {
                NameTh = nameTh.Text.Trim(), NameEn = nameEn.Text.Trim(), Address = address.Text.Trim(),
                Phone = phone.Text.Trim(), Email = email.Text.Trim(), TaxId = tax.Text.Trim(),
                LogoFile = current?.LogoFile ?? editing.LogoFile
            };
        }

        // Box appends its label and text box to the form at the moment it is called. The on-screen
        // order of the fields therefore follows the order of the Box calls in RebuildForm.
        TextBox Box(string label, string value, bool multi = false)
        {
            form.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 8, 0, 3) });
            var box = new TextBox
            {
                Text = value, AcceptsReturn = multi,
                TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = multi ? 60 : 0
            };
            // The label is also given as the automation name, so screen readers announce each box
            // by its label.
            AutomationProperties.SetName(box, label);
            form.Children.Add(box);
            return box;
        }

        void Rebuild()
        {
            // The list is reloaded from the library. An unsaved `current` is then put back at the
            // top so it does not vanish after a save or logo change.
            companies = library.List().ToList();
            // กำลังเพิ่มใหม่ (ยังไม่บันทึก) → โชว์ไว้ด้วย ไม่งั้น "หาย"
            if (current is not null && companies.All(c => c.Id != current.Id))
            {
                companies.Insert(0, current);
            }

            RebuildList();
            RebuildForm();
        }
    }

    /// <summary>อ่านภาพเข้าหน่วยความจำ <b>ครั้งเดียว</b> — ไม่ล็อกไฟล์ (เลือกไฟล์ทับได้)
    /// และ<b>อ่านไม่ได้ = คืน null ไม่ใช่ล้ม</b></summary>
    internal static BitmapImage? Load(string path)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // With OnLoad, the whole file is read at EndInit and then released, so the file is not
            // locked and can be replaced.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Ignoring the image cache makes a re-picked file with the same path show its new
            // content rather than a cached copy.
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new System.Uri(path);
            img.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            img.Freeze();
            return img;
        }
        catch (System.Exception x) when
            (x is System.IO.IOException or System.NotSupportedException or System.UriFormatException
                or System.IO.FileFormatException or System.ArgumentException or System.UnauthorizedAccessException)
        {
            // Any of these read or format errors gives null, so a broken logo file never crashes
            // the form.
            return null;
        }
    }
}
