/*
 * Builds the cost library's item dialog and the row and thumbnail pieces its cost table binds to.
 * ItemEditor assembles the form from local controls and closures that share a few captured
 * variables: the chosen format, the brand list, the ticked WBS codes and the picture state. Pick
 * handlers update those variables and then redraw the matching display. The Done button validates
 * the form, builds a CostItem, and either inserts it through the store or saves over the existing
 * code. It then stores the picture under the final code and closes the dialog. The method returns
 * whatever tuple a button handler left behind.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Library = Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;
using Microsoft.Win32;

namespace Obtalix.Ui;

/// <summary>
/// The cost library screen's dialogs and row pieces: adding / editing /
/// retiring one cost item and the rows the cost table binds to.
/// </summary>
public static partial class EstimateLibraryWindows
{
    /// <summary>A pick-list entry: what is shown and what it stands for.</summary>
    private sealed record Choice(string Code, string Text)
    {
        /// <summary>
        /// A ComboBox with no display path shows each item's ToString, so the pick list shows Text
        /// while code keeps Code.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>One row of the cost table, as its columns bind to it.</summary>
    private sealed class CostRow
    {
        /// <summary>
        /// Wraps one library item for binding; every column property is computed from Item each
        /// time it is read.
        /// </summary>
        public CostRow(Library.CostItem item)
        {
            Item = item;
        }

        public Library.CostItem Item { get; }

        /// <summary>
        /// Goes through the shared thumbnail cache, so each read only rechecks the file's write
        /// time.
        /// </summary>
        public ImageSource? Picture => Thumbnails.Of(Item.Code);

        // The 6-digit number, shown broken for reading only.
        public string Code => Library.ProductCode.Display(Item.Code);

        // A retired row says so where every list shows one.
        public string Name => Item.Active ? Item.Name : Item.Name + "  (เลิกใช้)";

        /// <summary>
        /// Brand holds the brand's name as saved on the item, not a brand code.
        /// </summary>
        public string Brand => Item.Brand;

        public string Unit => Item.Unit;

        /// <summary>
        /// Invariant culture with a grouping pattern, so 1234.5 shows as "1,234.50" on any machine.
        /// </summary>
        public string Mat => Item.MatRate.ToString("#,##0.00", CultureInfo.InvariantCulture);

        public string Lab => Item.LabRate.ToString("#,##0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// An item with no price date shows a dash instead of an empty cell.
        /// </summary>
        public string Date => Item.PriceDate?.ToString("d MMM yyyy", Th) ?? "—";

        /// <summary>
        /// WBS codes are shown comma-joined in the order they are stored.
        /// </summary>
        public string Wbs => string.Join(", ", Item.Wbs);
    }

    /// <summary>Small product pictures for the table, read once per file version.</summary>
    private static class Thumbnails
    {
        /// <summary>
        /// A single shared store of product images, opened on the default directory for the whole
        /// process.
        /// </summary>
        private static readonly ProductImages Images = new(ProductImages.DefaultDirectory);

        /// <summary>
        /// Keyed by file path with ordinal comparison; each entry remembers the file's write time
        /// so a replaced picture is reread.
        /// </summary>
        private static readonly Dictionary<string, (DateTime Written, ImageSource? Image)> Cache = new(StringComparer.Ordinal);

        /// <summary>
        /// Returns null when the code has no picture file. Otherwise it returns the cached image,
        /// or decodes the file and caches the result, including a failed (null) result.
        /// </summary>
        public static ImageSource? Of(string code)
        {
            string? path = Images.PathOf(code);
            if (path is null)
            {
                return null;
            }
            // The UTC write time is the cache's version stamp: any change to the file makes the
            // stored entry stale.
            DateTime written = File.GetLastWriteTimeUtc(path);
            // A failed load was cached as null, so the same broken file is not decoded again until
            // its write time changes.
            if (Cache.TryGetValue(path, out var cached) && cached.Written == written)
            {
                return cached.Image;
            }
            ImageSource? image = null;
            try
            {
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit and releases it, so the file is not
                // left locked while the table shows it.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Skips WPF's own URI-keyed image cache, which would otherwise hand back the old
                // picture for a file replaced at the same path.
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Decodes at 80 pixels wide, so a large photo costs thumbnail-sized memory in the
                // table.
                bitmap.DecodePixelWidth = 80;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();
                image = bitmap;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException
                or FileFormatException or ArgumentException or UnauthorizedAccessException)
            {
            }
            // Stores both successful and failed loads under the current write time.
            Cache[path] = (written, image);
            return image;
        }
    }

    /// <summary>
    /// Add / Edit / Duplicate / Show-or-retire one cost item.
    /// <paramref name="item"/> is the item being opened, or the one being
    /// duplicated.
    ///
    /// Saving writes a row under a newly generated 6-digit code. Retiring or
    /// restoring toggles the item's active flag, stamped with
    /// <see cref="DateTimeOffset.Now"/>. Closing without a button writes nothing.
    /// </summary>
    /// <returns>
    /// (code, true) when saved or when a copy for editing is asked for,
    /// (code, false) after retiring / restoring, or <c>(null, false)</c> when cancelled.
    /// </returns>
    public static (string? Code, bool Changed) ItemEditor(
        Library.CostItem? item,
        IReadOnlyList<Library.MasterFormatCode> formats,
        IReadOnlyList<Library.Brand> brands,
        LibraryStore store,
        bool duplicate,
        Window owner)
    {
        // Duplicating counts as adding: the copy is saved under a new code, while its fields still
        // prefill from item.
        bool adding = item is null || duplicate;
        // Both branches give item; source is what the format, brand, WBS ticks and picture prefill
        // from.
        var source = duplicate ? item! : item;
        // Assigned only once the window is built further down; the handlers that read glass.Window
        // run only after the dialog is shown.
        GlassWindow glass = null!;
        (string? Code, bool Changed)? result = null;
        ProductImages images = new(ProductImages.DefaultDirectory);
        // A snapshot of all cost items taken when the dialog opens, later passed to
        // CostFilter.Problem when saving.
        IReadOnlyList<Library.CostItem> all = store.Costs();

        // The currently picked format code.
        string? chosenFormat = source?.MasterFormat;
        TextBlock formatCode = new()
        {
            FontSize = 12,
            Foreground = Arctic.Brush("Muted"),
        };
        TextBlock formatName = new()
        {
            FontSize = 10,
            Foreground = Arctic.Brush("Muted"),
        };
        WrapPanel formatBox = new() { Children = { formatCode, formatName } };

        // Splits the code's display form on spaces and rejoins the parts with middle dots. The
        // name is looked up in the current formats list, and a code not on the list shows an empty
        // name.
        void RefreshFormat()
        {
            formatCode.Text = chosenFormat is null ? "— · — · —" : string.Join(" · ", MasterFormat.Display(chosenFormat).Split(' '));
            formatName.Text = chosenFormat is null
                ? "ยังไม่เลือกหมวดต้นทุน"
                : formats.FirstOrDefault(m => m.Code == chosenFormat)?.Name ?? string.Empty;
        }
        // Called once here so the format area is filled before the window first shows.
        RefreshFormat();

        // Brand pick: the brands offered, stored by their code — not a typed name.
        ComboBox brandBox = new();
        // Replacing ItemsSource clears the current selection, so callers reselect afterwards.
        void RebuildBrandPick() =>
            brandBox.ItemsSource = brands.Select(b => new Choice(b.Code, b.Name + "  (" + b.Code + ")")).ToList();
        RebuildBrandPick();
        // Items store the brand by name, so the initial pick is found by matching names and then
        // selected by code. When no brand has that name, nothing is picked and saving will ask for
        // one.
        if (source?.Brand is not null && brands.FirstOrDefault(b => b.Name == source.Brand) is { } current)
        {
            SelectChoice(brandBox, current.Code);
        }

        // The brand behind the pick, when it is still on the list.
        Library.Brand? PickedBrand() =>
            brandBox.SelectedItem is Choice choice ? brands.FirstOrDefault(b => b.Code == choice.Code) : null;

        // What the code comes to, previewed as the user picks.
        TextBlock preview = new() { FontSize = 12, Foreground = Arctic.Brush("Muted") };
        // When editing, shows the existing code unchanged. When adding, shows the code the store
        // would form only once both a format and a brand are picked; otherwise it shows a prompt.
        void RefreshPreview()
        {
            preview.Text = !adding
                ? Library.ProductCode.Display(item!.Code)
                : chosenFormat is not null && PickedBrand() is { } picked
                    ? Library.ProductCode.Preview(chosenFormat, picked.Code)
                    : "เลือกหมวดและแบรนด์";
        }

        Button formatPick = Parts.PillButton("เลือก…", accent: false);
        formatPick.Click += (_, _) =>
        {
            // The picker returns null when cancelled, and the current choice is then kept.
            string? picked = FormatPicker(formats, chosenFormat, glass.Window);
            if (picked is not null)
            {
                chosenFormat = picked;
                RefreshFormat();
                RefreshPreview();
            }
        };
        brandBox.SelectionChanged += (_, _) => RefreshPreview();

        Button brandEdit = Parts.PillButton("แก้รายชื่อ…", accent: false);
        brandEdit.Click += (_, _) =>
        {
            // Saves the edited brand, reloads the brand list in its ordered form and reselects the
            // saved brand. Reassigning brands lets PickedBrand and the pick list see the new
            // entry.
            var next = BrandEditor(brands, glass.Window);
            if (next is not null)
            {
                store.SaveBrand(next);
                brands = Library.ProductCode.Ordered(store.Brands());
                RebuildBrandPick();
                SelectChoice(brandBox, next.Code);
            }
        };

        // New category under this format's group: a level-3 code adds beside itself.
        Button addCode = Parts.PillButton("＋ สร้างใหม่ในหมวดนี้", accent: false);
        addCode.Click += (_, _) =>
        {
            // With no format chosen, the button does nothing. A level-3 code hands its parent to
            // the editor, so the new code sits beside it; any other level hands the code itself.
            string? basis = chosenFormat is null ? null : Library.MasterFormat.Level(chosenFormat) == 3 ? Library.MasterFormat.Parent(chosenFormat) : chosenFormat;
            if (basis is null)
            {
                return;
            }
            var created = FormatEditor(basis, formats, glass.Window);
            if (created is not null)
            {
                store.SaveMasterFormat(created);
                // Reloaded so that RefreshFormat can find the new code's name.
                formats = store.MasterFormats();
                chosenFormat = created.Code;
                RefreshFormat();
                RefreshPreview();
            }
        };

        // ---- WBS ticks: the whole branch, every active code one tick away ----
        IReadOnlyList<Library.WbsCode> tree = store.Wbs();
        // Ticks start from the source item's WBS codes. This set is what gets saved, and it
        // outlives every redraw of the checkboxes.
        HashSet<string> ticked = new(source?.Wbs ?? [], StringComparer.Ordinal);
        StackPanel ticks = new();
        TextBox wbsSearch = new() { Width = 240, Margin = new Thickness(0, 0, 6, 0) };
        Button clearWbs = Parts.PillButton("ล้าง", accent: false);

        // (Re)draws the WBS area from the tree and the filter.
        void RebuildWbs()
        {
            ticks.Children.Clear();
            // The filter text splits into words on spaces; an empty box gives no words, so every
            // row passes.
            string[] words = wbsSearch.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // An inactive WBS code never shows — but one already ticked on this
            // row stays visible so saving changes nothing.
            var rows = tree.Where(w => w.Active || ticked.Contains(w.Code))
                .Where(w => words.All(word => Library.Wbs.Matches(w, word)))
                .OrderBy(w => ticked.Contains(w.Code) ? 0 : 1).ThenBy(w => w.Code, StringComparer.Ordinal)
                .Take(80);
            foreach (var w in rows)
            {
                CheckBox box = new()
                {
                    IsChecked = ticked.Contains(w.Code),
                    Margin = new Thickness((Library.Wbs.Level(w.Code) - 1) * 20, 2, 0, 2),
                };
                box.Content = new TextBlock { Text = Library.Wbs.Dotted(w.Code) + "   " + w.Name, TextTrimming = TextTrimming.CharacterEllipsis };
                // Each click writes straight into ticked, so a later filter change redraws the box
                // with the same state.
                box.Click += (_, _) =>
                {
                    if (box.IsChecked == true)
                    {
                        ticked.Add(w.Code);
                    }
                    else
                    {
                        ticked.Remove(w.Code);
                    }
                };
                ticks.Children.Add(box);
            }
        }
        // Every keystroke redraws the whole list from the tree.
        wbsSearch.TextChanged += (_, _) => RebuildWbs();
        clearWbs.Click += (_, _) =>
        {
            wbsSearch.Text = string.Empty;
            RebuildWbs();
        };

        // ---- picture: pick a file or drop one onto the frame ----
        const int PreviewWidth = 260, PreviewHeight = 170;
        // Three values decide the picture: a newly chosen file, a remove request, and the item's
        // existing file.
        string? pickedImage = null;          // a file the user picked or dropped
        bool dropImage = false;              // remove on Save
        // For a duplicate this is the original item's picture, which is shown and later copied to
        // the new code.
        string? imagePath = source?.Code is { } currentCode ? images.PathOf(currentCode) : null;
        Image picture = new()
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
            MaxWidth = PreviewWidth,
            MaxHeight = PreviewHeight,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        TextBlock noPicture = new() { Text = "ลากรูปมาวางที่นี่ หรือกดปุ่มขวา", FontSize = 12, Foreground = Arctic.Brush("Muted") };
        Button clearPicture = Parts.PillButton("เอาออก", accent: false);
        Border frame = new()
        {
            Width = PreviewWidth,
            Height = PreviewHeight,
            CornerRadius = new CornerRadius(12),
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1),
            Background = Arctic.Brush("Card"),
            AllowDrop = true,
            Child = new Grid { Children = { noPicture, picture } },
        };
        void RefreshPicture()
        {
            // A picked file wins; otherwise the existing picture is shown unless removal was asked
            // for.
            string? shown = pickedImage ?? (dropImage ? null : imagePath);
            picture.Source = null;
            if (shown is not null)
            {
                try
                {
                    // Loads at full size, unlike the table thumbnails; OnLoad and IgnoreImageCache
                    // release the file and skip stale cached copies as above.
                    BitmapImage bitmap = new();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.UriSource = new Uri(shown);
                    bitmap.EndInit();
                    picture.Source = bitmap;
                }
                catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException
                    or FileFormatException or ArgumentException or UnauthorizedAccessException)
                { picture.Source = null; }
            }
            // The hint shows whenever nothing could be drawn, including a file that failed to
            // load.
            noPicture.Visibility = picture.Source is null ? Visibility.Visible : Visibility.Collapsed;
            // Remove stays enabled for a path that failed to load, so an unreadable file can still
            // be dropped.
            clearPicture.IsEnabled = shown is not null;
        }
        Button pickImage = Parts.PillButton("เลือกรูป…");
        pickImage.Click += (_, _) =>
        {
            OpenFileDialog dialog = new() { Filter = "รูปภาพ (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", Title = "เลือกรูปสินค้า" };
            if (dialog.ShowDialog(glass.Window) != true)
            {
                return;
            }
            pickedImage = dialog.FileName;
            // Choosing a file cancels an earlier remove request.
            dropImage = false;
            RefreshPicture();
        };
        clearPicture.Click += (_, _) =>
        {
            pickedImage = null;
            // Marks the picture for removal on Save; nothing is deleted until then.
            dropImage = true;
            RefreshPicture();
        };
        frame.DragOver += (_, e) =>
        {
            // The accent border and the copy effect tell the user whether what is being dragged
            // will be accepted.
            e.Effects = DroppedPicture(e) is null ? System.Windows.DragDropEffects.None : System.Windows.DragDropEffects.Copy;
            frame.BorderBrush = Arctic.Brush(DroppedPicture(e) is null ? "Hairline" : "Accent");
            // Marking the event handled keeps the chosen effect from being replaced by the default
            // handling.
            e.Handled = true;
        };
        frame.DragLeave += (_, _) => frame.BorderBrush = Arctic.Brush("Hairline");
        frame.Drop += (_, e) =>
        {
            frame.BorderBrush = Arctic.Brush("Hairline");
            string? file = DroppedPicture(e);
            if (file is null)
            {
                return;
            }
            pickedImage = file;
            dropImage = false;
            RefreshPicture();
        };

        // Stores the picture under the saved item's own code.
        void SettlePicture(string code)
        {
            // Runs only after the item is saved under its final code. File errors are caught here,
            // so a picture problem never undoes the save.
            try
            {
                // A new file is stored first; failing that, a remove request; failing that, a
                // duplicate gets the original's picture under its own new code.
                if (pickedImage is not null)
                {
                    images.Set(code, pickedImage);
                }
                else if (dropImage)
                {
                    images.Remove(code);
                }
                else if (duplicate && imagePath is not null && code != item?.Code)
                {
                    // The copy keeps the original's picture.
                    images.Set(code, imagePath);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { }
        }

        // ---- the fields ----
        TextBox mat = Parts.FormField(WithDecimals(item?.MatRate));
        TextBox lab = Parts.FormField(WithDecimals(item?.LabRate));
        // The date prefills in the same yyyy-MM-dd form that Build parses back.
        TextBox date = Parts.FormField(item?.PriceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);
        TextBox name = Parts.FormField(item?.Name ?? string.Empty);
        // A new item starts with a default unit already filled in.
        TextBox unit = Parts.FormField(item?.Unit ?? "ตร.ม.");
        TextBox shop = Parts.FormField(item?.Shop ?? string.Empty);
        TextBox remark = Parts.FormField(item?.Remark ?? string.Empty);
        // The footer note, where Parts.Problem shows each validation message.
        TextBlock note = new() { FontSize = 11, Foreground = Arctic.Brush("Muted") };
        TextBox barcode = Parts.FormField(item?.Barcode ?? string.Empty);
        TextBox description = Parts.FormField(item?.Description ?? string.Empty);

        // The WBS ticks start hidden behind the advanced button.
        DockPanel wbsPanel = new()
        {
            Visibility = Visibility.Collapsed,
            Children =
            {
                new TextBlock { Text = "ใช้ในหมวด WBS บ้าง?", FontSize = 12, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 8, 0, 2) },
                new WrapPanel { Children = { wbsSearch, clearWbs } },
                ticks,
            },
        };
        // The count in this label is refreshed only when the button is clicked.
        Button advanced = Parts.PillButton("ขั้นสูง ▸  ใช้ในหมวด WBS (0)", accent: false);
        advanced.Click += (_, _) =>
        {
            bool open = wbsPanel.Visibility != Visibility.Visible;
            wbsPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            ((TextBlock)advanced.Content).Text = $"ขั้นสูง {(open ? "▾" : "▸")}  ใช้ในหมวด WBS ({ticked.Count:N0})";
        };

        // The item as the form now reads, under the given code — or null with the problem shown.
        Library.CostItem? Build(string code)
        {
            // Both prices must parse; either failing stops the build with one shared message.
            if (Money(mat.Text) is not { } material || Money(lab.Text) is not { } labour)
            {
                Parts.Problem(note, "ราคาต้องเป็นตัวเลข");
                return null;
            }
            DateOnly? priceDate = null;
            // An empty date box is allowed and saves no price date; anything typed must match
            // yyyy-MM-dd exactly.
            if (date.Text.Trim().Length > 0)
            {
                if (!DateOnly.TryParseExact(date.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly entered))
                {
                    Parts.Problem(note, "วันที่ราคาใช้รูปแบบ ปปปป-ดด-วว เช่น 2026-09-28 (ค.ศ.)");
                    return null;
                }
                priceDate = entered;
            }

            // A price re-saved untouched keeps its original source.
            bool priceUntouched = !adding && item!.MatRate == material && item.LabRate == labour;
            return new Library.CostItem(
                Code: code,
                Name: name.Text.Trim(),
                Unit: unit.Text.Trim(),
                MatRate: material,
                LabRate: labour,
                PriceDate: priceDate,
                Shop: shop.Text.Trim(),
                Brand: PickedBrand()?.Name ?? item?.Brand ?? string.Empty,
                Remark: remark.Text.Trim(),
                Wbs: ticked.OrderBy(w => w, StringComparer.Ordinal).ToList(),
                Source: priceUntouched ? item!.Source : "กรอกเอง",
                Active: adding || item!.Active,
                Barcode: barcode.Text.Trim(),
                Description: description.Text.Trim());
        }

        // The first drawing of the ticks, preview and picture, done after every piece they touch
        // exists.
        RebuildWbs();
        RefreshPreview();
        RefreshPicture();

        // The form in its groups: what the item is classed as, its price, the item itself, its
        // picture, the extras, then the WBS ticks behind the advanced button.
        FrameworkElement Group(string header, string description, params (string? Label, UIElement? Control, UIElement? Trailing)[] rows)
        {
            // Builds one titled card; each row docks the label left and the trailing control
            // right.
            StackPanel card = new();
            card.Children.Add(new TextBlock { Text = header, FontSize = 13.5, FontWeight = FontWeights.Medium });
            card.Children.Add(new TextBlock { Text = description, FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) });
            foreach (var (label, control, trailing) in rows)
            {
                DockPanel row = new() { Margin = new Thickness(0, 3, 0, 3) };
                if (label is not null)
                {
                    TextBlock caption = new() { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center, Foreground = Arctic.Brush("Muted") };
                    DockPanel.SetDock(caption, Dock.Left);
                    row.Children.Add(caption);
                }
                if (trailing is not null)
                {
                    DockPanel.SetDock(trailing, Dock.Right);
                    row.Children.Add(trailing);
                }
                // Added last so the DockPanel's last-child fill gives it the space between the
                // label and the trailing control.
                if (control is not null) row.Children.Add(control);
                card.Children.Add(row);
            }
            return new Border { Child = Parts.Card(card), Margin = new Thickness(0, 0, 0, 10) };
        }
        StackPanel sections = new()
        {
            Children =
            {
                Group("จำแนก — หมวดต้นทุนและแบรนด์",
                    "แบรนด์คือผู้ผลิตจริง — ร้านที่ขายและของปลอม (No name / AA) อยู่ในรหัส BC แทน",
                    ("หมวดต้นทุน", formatBox, Parts.StackH(formatPick, addCode)),
                    ("แบรนด์", brandBox, brandEdit),
                    ("รหัส 6 หลัก", preview, null)),
                Group("ราคา",
                    "ราคาเข้าเป็นจำนวนเต็มก่อน — มาตรย่อ 8 หลักไม่ใส่ทศนิยม (§12.2); เงินเป็น decimal",
                    ("ค่าวัสดุ", mat, Parts.Caption("บาท / หน่วยนับ", 138)),
                    ("ค่าแรง", lab, Parts.Caption("บาท / หน่วยนับ", 138)),
                    ("วันที่ราคา?", date, Parts.Caption("เว้นไว้ = ไม่ระบุ", 138))),
                Group("รายการ",
                    "หน่วยนับ — ภาษาไทย เช่น ตร.ม. / ท่อน / แผ่น / ชุด",
                    ("ชื่อ", name, null), ("หน่วยนับ", unit, null), ("แหล่งซื้อ", shop, null), ("หมายเหตุ?", remark, null)),
                Group("รูปสินค้า?",
                    "ลากมาวาง หรือเลือกจากเครื่อง — รูปที่ร้านควรซื้อ ไม่ใช่ภาพ stock",
                    ("รูป", Parts.StackH(clearPicture), pickImage),
                    (null, frame, null)),
                Group("เพิ่มเติม?",
                    "ไว้ค้นหา/แลกเปลี่ยนข้อมูล — ไม่เห็นก็บันทึกต่อได้",
                    ("บาร์โค้ด", barcode, null), ("คำอธิบาย", description, null)),
                advanced,
                new WrapPanel { Children = { wbsPanel } },
            },
        };
        // The title and subtitle differ between adding and viewing; the body scrolls when the
        // groups overflow.
        glass = new GlassWindow(adding ? "เพิ่มรายการต้นทุน" : "รายละเอียดรายการ",
            adding ? "รหัสมาตรย่อสองหลักซึ่งไม่เท่ากันไม่มีประวัติเกิน 99 หลัง — ซ้ำแล้วต่อแบบ B001–B099" : string.Empty,
            "M12 3a9 9 0 1 0 .01 0z M9 9h4a2 2 0 0 1 0 4H9V8 M9 13h5a2 2 0 0 1 0 4H9z M11 6v2 M11 17v2", 600, 860)
        {
            Body = new ScrollViewer { Content = sections, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // Owning the dialog keeps it above the table window.
        glass.Window.Owner = owner;

        Button done = Parts.PillButton(adding ? "เพิ่มรายการ" : "บันทึก");
        // IsDefault lets Enter trigger a save.
        done.IsDefault = true;
        done.Click += (_, _) =>
        {
            // The checks run in order: format, then brand, then field parsing, then the
            // library-wide check, each stopping at the first problem.
            if (chosenFormat is null)
            {
                Parts.Problem(note, "ต้องเลือกหมวดต้นทุนก่อน (✕ เพื่อยกเลิก)");
                return;
            }
            if (PickedBrand() is not { } brand)
            {
                Parts.Problem(note, "ต้องเลือกแบรนด์");
                return;
            }
            // A new item takes the next free code under its format and brand, given by the store
            // inside the same transaction as the insert; an edited one keeps its code. Both log the
            // price when it changed.
            if (Build(adding ? "NEW" : item!.Code) is not { } candidate)
            {
                return;
            }
            // Checked against the snapshot taken on open; the item's own code is passed when
            // editing and null when adding.
            if (CostFilter.Problem(candidate, all.ToList(), adding ? null : item!.Code, tree.ToList()) is { } problem)
            {
                Parts.Problem(note, problem);
                return;
            }
            // The code the store returns is the one recorded and handed to the picture step.
            string code = adding
                ? store.AddCost(candidate, chosenFormat, brand.Code, DateTimeOffset.Now).Code
                : candidate.Code;
            if (!adding) store.SaveCost(candidate, DateTimeOffset.Now);
            // Runs after either store call, so the picture always lands under the code that was
            // saved.
            SettlePicture(code);
            result = (code, true);
            glass.Close();
        };

        Button cancel = Parts.PillButton("ยกเลิก", cancel: true);
        // Closing without setting result makes the method return (null, false).
        cancel.Click += (_, _) => glass.Close();

        Button? retire = null;
        Button? copy = null;
        if (!adding)
        {
            retire = Parts.PillButton("เลิกใช้รายการนี้", accent: false);
            // Flips the active flag whichever way it stands, so the same button retires or
            // restores. Unsaved form edits are not written.
            retire.Click += (_, _) =>
            {
                store.SetCostActive(item!.Code, !item.Active, DateTimeOffset.Now);
                result = (item.Code, false);
                glass.Close();
            };
            copy = Parts.PillButton("ทำสำเนาเพื่อแก้ไข", accent: false);
            // Saves nothing; it only returns the item's code with Changed true.
            copy.Click += (_, _) =>
            {
                result = (item!.Code, true);
                glass.Close();
            };
        }
        // OfType drops the null retire and copy buttons, so add mode shows only cancel and done.
        glass.SetFooter(note, new UIElement?[] { retire, copy, cancel, done }.OfType<UIElement>().ToArray());
        // Blocks until a handler or the window's close button ends the dialog; result holds
        // whatever the last handler set.
        glass.Window.ShowDialog();
        return result ?? (null, false);
    }

    /// <summary>A number box prefilled with two decimals — <c>60.10</c>.</summary>
    private static string WithDecimals(decimal? value) => value is { } number ? number.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty;
}
