/*
 * Builds the WPF family-library tab over a FamilyLibrarySession, with three pages stacked in one
 * root Grid and switched only by visibility: a grid page (category sidebar, search box, banner,
 * start or empty note, card grid), a detail page, and a signed-out page. Update is the single
 * refresh path: it reads the session's State, Catalog, Selected, Busy and Message, rebuilds the
 * content of whichever page applies, and replaces the host GlassWindow's footer. Clicking a card
 * and pressing back both set _detailId and then call Update again. Load and update buttons hand
 * session async methods to OnlineDialog.Run. Card pictures are fetched asynchronously and cached
 * in _images.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// View แท็บ "คลังแฟมิลี่" ของ <see cref="GlassWindow"/>:
/// รายการหมวดทางซ้าย (+ค้นหา) การ์ดรูป + checkbox พร้อม pill "ฟรี/พรีเมียม"
/// ขวาบน ติ๊กเลือกหลายตัวข้ามหมวด คลิกการ์ดเพื่อดูรายละเอียด (รูป ชื่อ คำอธิบาย
/// หมวด รุ่น/ขนาด หมายเหตุอัปเดต) พร้อมสถานะล็อกสำหรับ tier พรีเมียมที่ไม่มีสิทธิ์
/// และหน้า "ยังไม่ได้ login"
/// </summary>
sealed class OnlineLibraryView
{
    /// <summary>
    /// Icon path data shared by the "all" category entry and the start prompt.
    /// </summary>
    private const string AllShape = "M4 4h7v7H4z M13 4h7v7h-7z M4 13h7v7H4z M13 13h7v7h-7z";

    /// <summary>
    /// Session that owns catalog, selection, search, category and busy state; this view only reads
    /// it and forwards user actions to it.
    /// </summary>
    private readonly FamilyLibrarySession _library;
    /// <summary>
    /// Invoked by the signed-out page's button; _buy is invoked by the detail page's button for
    /// locked premium families.
    /// </summary>
    private readonly Action _toAccount;
    private readonly Action _buy;
    /// <summary>
    /// Picture cache keyed by id, version and image URL. A null value means the fetch is still
    /// running or has failed, and in both cases the placeholder is shown and no new fetch starts.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _images = [];
    /// <summary>
    /// Child order is a rule: Update addresses Children[0] as the grid page and Children[1] as the
    /// detail scroll viewer by index, so the constructor must add them first and second, with
    /// _signedOut third.
    /// </summary>
    private readonly Grid _root = new();
    private readonly DockPanel _gridPage = new();
    private readonly ContentControl _detailPage = new();
    private readonly StackPanel _categories = new();
    private readonly UniformGrid3 _cards = new();
    /// <summary>
    /// _banner shows the session message above the cards; _start holds either the start prompt or
    /// an empty-state note and is cleared at the start of every FillCards.
    /// </summary>
    private readonly ContentControl _banner = new();
    private readonly ContentControl _start = new();
    /// <summary>
    /// Assigned through the out parameter of SearchBox in the constructor so that FillCategories
    /// can retitle the hint after the selected category.
    /// </summary>
    private readonly TextBlock _searchHint;
    private readonly ContentControl _signedOut = new();
    /// <summary>
    /// Id of the family shown on the detail page, or null for the grid page; Update clears it when
    /// the id is no longer in the catalog or the user is signed out.
    /// </summary>
    private int? _detailId;

    /// <summary>
    /// Builds the layout tree once; after construction only the content of the pages, cards and
    /// footer changes.
    /// </summary>
    public OnlineLibraryView(FamilyLibrarySession library, Action toAccount, Action buy)
    {
        _library = library;
        _toAccount = toAccount;
        _buy = buy;

        // แถบหมวดชิดซ้าย + ค้นหา
        Border sidebar = new()
        {
            Width = 176, BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(0, 0, 8, 0),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new ScrollViewer { Content = _categories, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // The sidebar is docked left and added before the page, so the page fills the remaining
        // width of _gridPage.
        DockPanel.SetDock(sidebar, Dock.Left);
        _gridPage.Children.Add(sidebar);

        // Every text change is passed straight to the session's SetSearch; the hint block comes
        // back through the out parameter.
        FrameworkElement search = SearchBox("ค้นหาแฟมิลี่ทั้งคลัง…", "ค้นหาชื่อ คำอธิบาย หรือชื่อไฟล์",
            _library.SetSearch, out _searchHint);
        search.Margin = new Thickness(0, 0, 0, 10);

        StackPanel validContent = new();
        validContent.Children.Add(_banner);
        validContent.Children.Add(_start);
        validContent.Children.Add(_cards.Panel);
        DockPanel page = new();
        DockPanel.SetDock(search, Dock.Top);
        page.Children.Add(search);
        page.Children.Add(new ScrollViewer { Content = validContent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Card columns follow the page width at roughly 170 px per card, never fewer than 2. For
        // example, 700 px gives (int)4.1 = 4 columns, and 300 px gives 1, which is raised to 2.
        page.SizeChanged += (_, e) => _cards.Panel.Columns = Math.Max(2, (int)(e.NewSize.Width / 170));
        _gridPage.Children.Add(page);

        _root.Children.Add(_gridPage);
        // The detail page gets its own ScrollViewer, and that viewer, not _detailPage, is the
        // element Update shows or hides as Children[1].
        _root.Children.Add(new ScrollViewer { Content = _detailPage, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _root.Children.Add(_signedOut);
    }

    public UIElement Root => _root;

    /// <summary>
    /// Only records the id; nothing is redrawn until the caller runs Update, and an id missing from
    /// the catalog is dropped there, falling back to the grid.
    /// </summary>
    public void Open(int familyId) => _detailId = familyId;

    /// <summary>
    /// Chooses exactly one page. Signed out wins over everything; otherwise a resolvable _detailId
    /// shows the detail page; otherwise the grid. Each branch also replaces the footer.
    /// </summary>
    public void Update(GlassWindow glass)
    {
        bool locked = _library.State == LibraryState.SignedOut;
        CatalogFamily? detail = _detailId is { } id && !locked
            ? _library.Catalog.Families.FirstOrDefault(f => f.Id == id) : null;
        // Drops a stale or forbidden id so that a later Update does not try to reopen it.
        if (detail is null) _detailId = null;

        _root.Children[0].Visibility = !locked && detail is null ? Visibility.Visible : Visibility.Collapsed;
        _root.Children[1].Visibility = detail is not null ? Visibility.Visible : Visibility.Collapsed;
        _signedOut.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        if (locked)
        {
            _signedOut.Content = SignedOut();
            // The signed-out page has no footer actions, so the footer is emptied.
            glass.SetFooter(null);
        }
        else if (detail is not null)
        {
            _detailPage.Content = Detail(detail);
            Button back = GlassWindow.SecondaryButton("กลับ");
            // Back clears the id and reruns Update with the same window, which rebuilds the grid
            // page and its footer.
            back.Click += (_, _) => { _detailId = null; Update(glass); };
            // For a locked premium family the button becomes buy or renew. It stays enabled even
            // while a job is busy, because it only calls _buy.
            bool premium = _library.IsLocked(detail);
            Button load = GlassWindow.PrimaryButton(premium ? "ซื้อหรือต่ออายุ" : ActionText(detail));
            load.IsEnabled = premium || _library.Busy is null;    // ปิดปุ่มโหลดไว้ระหว่างที่งานก่อนหน้ายังวิ่ง
            if (premium) load.Click += (_, _) => _buy();
            else load.Click += (_, _) => OnlineDialog.Run(_library.StatusOf(detail) == FamilyInModel.Outdated
                ? () => _library.UpdateAsync(detail.Id) : () => _library.LoadOneAsync(detail.Id));
            // While a job runs, its Busy text appears as a note next to the back and load buttons.
            glass.SetFooter(_library.Busy is { } busy ? GlassWindow.Note(busy) : null, back, load);
        }
        else
        {
            // The grid page's sidebar and cards are rebuilt from scratch on every Update, which
            // also refreshes selection borders and pills.
            FillCategories();
            FillCards(glass);
            _banner.Content = _library.Message is { } banner ? Banner(banner) : null;
            // The count appears in the label only when more than one family is ticked.
            Button load = GlassWindow.PrimaryButton(_library.Selected.Count > 1
                ? $"โหลดเข้าโมเดล {_library.Selected.Count} ตัว" : "โหลดเข้าโมเดล");
            // Disabled with nothing ticked or while a previous job is still running.
            load.IsEnabled = _library.Selected.Count > 0 && _library.Busy is null;
            // Selected.Count is read again when clicked: exactly one id goes through LoadOneAsync,
            // and any other count goes through LoadSelectedAsync.
            load.Click += (_, _) => OnlineDialog.Run(_library.Selected.Count == 1
                ? () => _library.LoadOneAsync(_library.Selected.First()) : _library.LoadSelectedAsync);
            glass.SetFooter(Status(), load);
        }
    }

    /// <summary>
    /// Maps the in-model status to the primary button label: Current means place in view, Outdated
    /// means update, and anything else means load.
    /// </summary>
    private string ActionText(CatalogFamily family) => _library.StatusOf(family) switch
    {
        FamilyInModel.Current => "วางในวิว",
        FamilyInModel.Outdated => "อัปเดตในโมเดล",
        _ => "โหลดเข้าโมเดล",
    };

    /// <summary>
    /// Footer text is chosen by priority: Busy text first, then the loading notice, then the
    /// selection count with its per-category breakdown, then the visible count when past the start
    /// page, and last the catalog totals.
    /// </summary>
    private TextBlock Status()
    {
        string text = _library.Busy ?? (_library.State == LibraryState.Loading ? "กำลังอ่านคลังจากเว็บ…"
            : _library.Selected.Count > 0 ? $"เลือกไว้ {_library.Selected.Count} ({_library.SelectionByCategory()})"
            : !_library.AtStart ? $"{_library.Visible.Count} แฟมิลี่ · ติ๊กมุมการ์ดเพื่อเลือกหลายตัว ข้ามหมวดได้"
            : $"คลังแฟมิลี่ {_library.Catalog.Families.Count} ตัว · {_library.Catalog.Categories.Count(c => c.Count > 0)} หมวด");
        return GlassWindow.Note(text);
    }

    /// <summary>
    /// Overload for callers that do not need the hint block, which is discarded.
    /// </summary>
    internal static FrameworkElement SearchBox(string hintText, string tip, Action<string> changed)
        => SearchBox(hintText, tip, changed, out _);

    /// <summary>
    /// The hint TextBlock sits over the TextBox in the same Grid cell. IsHitTestVisible is false so
    /// clicks reach the TextBox, and the hint starts visible because the box starts empty.
    /// </summary>
    private static FrameworkElement SearchBox(string hintText, string tip, Action<string> changed, out TextBlock hintBlock)
    {
        TextBox search = new() { VerticalContentAlignment = VerticalAlignment.Center, ToolTip = tip };
        TextBlock hint = new()
        {
            Text = hintText, Foreground = Arctic.Brush("Disabled"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
            IsHitTestVisible = false,
        };
        search.TextChanged += (_, _) =>
        {
            // The hint hides as soon as any text is typed and shows again only when the text
            // length returns to 0.
            hint.Visibility = search.Text.Length is 0 ? Visibility.Visible : Visibility.Collapsed;
            changed(search.Text);
        };
        Grid field = new() { Margin = new Thickness(12, 0, 0, 0) };
        field.Children.Add(search);
        field.Children.Add(hint);
        hintBlock = hint;
        return field;
    }

    /// <summary>
    /// Rebuilds the sidebar. The "all" entry shows the total family count and is highlighted only
    /// when no category is chosen and the view is past the start page, so on the start page no
    /// entry is highlighted.
    /// </summary>
    private void FillCategories()
    {
        _categories.Children.Clear();
        _categories.Children.Add(CategoryItem(AllShape, "ทั้งหมด", _library.Catalog.Families.Count,
            _library.CategoryId is null && !_library.AtStart, () => _library.SetCategory(null)));
        // Categories with a count of zero are left out of the sidebar.
        foreach (FamilyCategory category in _library.Catalog.Categories.Where(c => c.Count > 0))
        {
            // Each entry's click lambda captures its own category id, which is passed to
            // SetCategory.
            int id = category.Id;
            _categories.Children.Add(CategoryItem(CategoryShape(FamilyCategoryIcon.For(category.Name)),
                category.Name, category.Count, _library.CategoryId == id, () => _library.SetCategory(id)));
        }
        // With no category chosen the int-to-null comparison never matches, so selected is null
        // and the hint returns to the whole-catalog text.
        FamilyCategory? selected = _library.Catalog.Categories.FirstOrDefault(c => c.Id == _library.CategoryId);
        _searchHint.Text = selected is null ? "ค้นหาแฟมิลี่ทั้งคลัง…" : $"ค้นในหมวด{selected.Name}…";
    }

    /// <summary>
    /// Builds one sidebar row: the icon box docked left, the count docked right, and the name
    /// filling the rest with ellipsis trimming. The on flag switches background, icon and text
    /// colours and the font weight.
    /// </summary>
    private static Border CategoryItem(string shape, string name, int count, bool on, Action click)
    {
        // รายการหมวด: กล่องไอคอนหมวด + ชื่อ + จำนวน
        DockPanel panel = new();
        Border icon = new()
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(6),
            Background = on ? Arctic.Brush("Field") : Arctic.Brush("Ground"), Margin = new Thickness(0, 0, 8, 0),
            Child = Icons.Shape(shape, 18, on ? Arctic.Brush("Accent") : Arctic.Brush("Muted"), 1.5),
        };
        DockPanel.SetDock(icon, Dock.Left);
        panel.Children.Add(icon);
        TextBlock badge = new()
        {
            Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 11,
            Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(badge, Dock.Right);
        panel.Children.Add(badge);
        panel.Children.Add(new TextBlock
        {
            Text = name, FontSize = 12.5, FontWeight = on ? FontWeights.Medium : FontWeights.Normal,
            Foreground = on ? Arctic.Brush("Accent") : Arctic.Brush("Text"),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = name,
        });

        Border item = new()
        {
            Background = on ? Arctic.Brush("Soft") : Brushes.Transparent, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 5, 8, 5), Margin = new Thickness(0, 0, 0, 2), Cursor = System.Windows.Input.Cursors.Hand,
            Child = panel,
        };
        // The click fires on mouse-up anywhere on the row.
        item.MouseLeftButtonUp += (_, _) => click();
        return item;
    }

    /// <summary>
    /// Maps a category icon to its path data; any value not listed falls through to the default
    /// shape.
    /// </summary>
    internal static string CategoryShape(CategoryIcon icon) => icon switch
    {
        CategoryIcon.Door => "M6 3h12v18H6z M15 12h.01 M3 21h18",
        CategoryIcon.Window => "M4 5h16v14H4z M12 5v14 M4 12h16",
        CategoryIcon.Landscape => "M5 11V7h14v4 M3 11h18v6H3z M5 17v3 M19 17v3",
        CategoryIcon.Structure => "M6 3h12 M9 3v16 M15 3v16 M6 19h12v2H6z",
        CategoryIcon.Furniture => "M6 3h7v6H6z M4 10h16c0 5-3 8-8 8s-8-3-8-8z M9 18v3h7v-3",
        CategoryIcon.Electrical => "M13 2L5 13h6l-1 9 8-11h-6z",
        CategoryIcon.Lighting => "M9 18h6 M10 21h4 M12 3a6 6 0 0 0-3.5 10.9V16h7v-2.1A6 6 0 0 0 12 3z",
        CategoryIcon.Mechanical => "M3 5h18v8H3z M6 10h12 M7 16c0 2 2 2 2 4 M12 16c0 2 2 2 2 4 M17 16c0 2-2 2-2 4",
        CategoryIcon.Plumbing => "M12 3a6 6 0 1 0 .01 0z M12 15v6 M8 21h8",
        CategoryIcon.Stair => "M3 20h5v-4h4v-4h4V8h5",
        CategoryIcon.Annotation => "M3 12V4h8l10 10-8 8z M7.5 7.5h.01",
        _ => "M4 7l8-4 8 4v10l-8 4-8-4z M4 7l8 4 8-4 M12 11v10",
    };

    /// <summary>
    /// Builds a rounded toggle chip whose on state switches background, border and text brushes;
    /// the click fires on mouse-up.
    /// </summary>
    internal static Border Chip(string text, bool on, Action click)
    {
        Border chip = new()
        {
            Background = on ? Arctic.Brush("Soft") : Arctic.Brush("Field"),
            BorderBrush = on ? Arctic.Brush("SoftStrong") : Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 1, 10, 2), Margin = new Thickness(0, 0, 6, 6), Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = text, FontSize = 12, Foreground = on ? Arctic.Brush("Accent") : Arctic.Brush("Muted") },
        };
        chip.MouseLeftButtonUp += (_, _) => click();
        return chip;
    }

    /// <summary>
    /// Fills the card grid. On the start page with a non-empty catalog it shows only the start
    /// prompt and no cards. An empty catalog skips the start prompt and reaches the empty-state
    /// notes.
    /// </summary>
    private void FillCards(GlassWindow glass)
    {
        _cards.Clear();
        _start.Content = null;
        if (_library.AtStart && _library.Catalog.Families.Count > 0)
        {
            _start.Content = Start();
            return;
        }
        IReadOnlyList<CatalogFamily> cards = _library.Visible;
        if (cards.Count is 0)
        {
            // The empty-state note is chosen by priority: still loading, then empty catalog, then
            // a search with no hits, and otherwise an empty category.
            _start.Content = GlassWindow.Note(_library.State == LibraryState.Loading ? "กำลังอ่านคลังจากเว็บ…"
                : _library.Catalog.Families.Count is 0 ? "คลังยังว่าง — ทีมงานกำลังเพิ่มแฟมิลี่"
                : _library.Search.Length > 0 ? "ไม่พบแฟมิลี่ที่ตรงกับคำค้น" : "หมวดนี้ยังว่าง");
            return;
        }
        foreach (CatalogFamily family in cards)
        {
            _cards.Add(Card(family, glass));
        }
    }

    /// <summary>
    /// Builds one card: a picture frame that opens the detail page, a checkbox for unlocked
    /// families only, a corner pill, and a footer with name and category.
    /// </summary>
    private Border Card(CatalogFamily family, GlassWindow glass)
    {
        bool selected = _library.Selected.Contains(family.Id);
        FamilyInModel status = _library.StatusOf(family);
        Grid frame = new() { Height = 112, Background = Arctic.Brush("Ground"), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "ดูรายละเอียด" };
        frame.Children.Add(Picture(family, size: 96));
        // Clicking the picture area sets the detail id and redraws through Update.
        frame.MouseLeftButtonUp += (_, _) => { _detailId = family.Id; Update(glass); };

        bool locked = _library.IsLocked(family);
        if (!locked)
        {
            CheckBox check = new() { IsChecked = selected, Margin = new Thickness(7), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, ToolTip = "เลือก" };
            // Only toggles the session selection; the card's border and the footer count change on
            // the next Update, which this handler does not call.
            check.Click += (_, _) => _library.ToggleSelected(family.Id);
            frame.Children.Add(check);
        }
        // An unlocked outdated family shows the solid "new version" pill in place of the tier
        // pill.
        Border pill = status is FamilyInModel.Outdated && !locked ? Pill("มีรุ่นใหม่", "Accent", solid: true) : TierPill(family.Tier, locked);
        pill.HorizontalAlignment = HorizontalAlignment.Right;
        pill.VerticalAlignment = VerticalAlignment.Top;
        pill.Margin = new Thickness(6);
        frame.Children.Add(pill);

        StackPanel footer = new() { Margin = new Thickness(9, 6, 9, 8) };
        footer.Children.Add(new TextBlock { Text = family.Name, FontSize = 12.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = family.Name });
        // Falls back to the "no category" label when the family's category id matches no catalog
        // category.
        string category = _library.Catalog.Categories.FirstOrDefault(c => c.Id == family.CategoryId)?.Name ?? "ไม่มีหมวด";
        footer.Children.Add(new TextBlock
        {
            Text = status is FamilyInModel.Absent ? category : "ในโมเดล · " + category, FontSize = 11.5,
            Foreground = status is FamilyInModel.Absent ? Arctic.Brush("Muted") : Arctic.Brush("Success"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        StackPanel content = new();
        content.Children.Add(new Border { BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(0, 0, 0, 1), Child = frame });
        content.Children.Add(footer);
        // Selected cards get a 2 px accent border instead of the 1 px hairline.
        return new Border
        {
            Background = Arctic.Brush("Field"), BorderBrush = selected ? Arctic.Brush("Accent") : Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(selected ? 2 : 1), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 10, 10), ClipToBounds = true, Child = content,
        };
    }

    /// <summary>หน้ารายละเอียดแทน dialog แยก — รูปใหญ่ ชื่อ คำอธิบาย
    /// หมวด รุ่น/ขนาด และหมายเหตุของรุ่นเว็บล่าสุด</summary>
    private UIElement Detail(CatalogFamily family)
    {
        // Builds the detail page: a breadcrumb, a 220 px picture beside the facts column, the
        // session message banner, and a closing note that explains what the primary button does.
        FamilyInModel status = _library.StatusOf(family);
        string category = _library.Catalog.Categories.FirstOrDefault(c => c.Id == family.CategoryId)?.Name ?? "ไม่มีหมวด";
        StackPanel panel = new();
        panel.Children.Add(GlassWindow.Note("คลังแฟมิลี่ › " + category + " › " + family.Name));
        panel.Children.Add(Parts.Gap(10));

        Border picture = new()
        {
            Width = 220, Height = 220, Background = Arctic.Brush("Ground"),
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 16, 0),
            Child = Picture(family, size: 200), VerticalAlignment = VerticalAlignment.Top,
        };
        StackPanel facts = new();
        WrapPanel tags = new();
        bool locked = _library.IsLocked(family);
        // The tier pill always shows, and the "new version" pill is added after it only for
        // unlocked outdated families.
        tags.Children.Add(TierPill(family.Tier, locked));
        if (status is FamilyInModel.Outdated && !locked)
        {
            Border newer = Pill("มีรุ่นใหม่", "Accent", solid: true);
            newer.Margin = new Thickness(6, 0, 0, 0);
            tags.Children.Add(newer);
        }
        facts.Children.Add(tags);
        facts.Children.Add(new TextBlock { Text = family.Name, FontSize = 16, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });
        if (family.Description is { } description)
            facts.Children.Add(new TextBlock { Text = description, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

        Grid info = new();
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Dates are formatted with the th-TH culture, whose default calendar in .NET is the Thai
        // Buddhist calendar, so the year appears in the Buddhist era.
        System.Globalization.CultureInfo culture = new("th-TH");
        // Appends a label and value pair as a new auto-height row, using the current row count as
        // that row's index.
        void Row(string label, string value)
        {
            int row = info.RowDefinitions.Count;
            info.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock labelText = new() { Text = label, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 2, 16, 2) };
            TextBlock valueText = new() { Text = value, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(labelText, row);
            Grid.SetRow(valueText, row);
            Grid.SetColumn(valueText, 1);
            info.Children.Add(labelText);
            info.Children.Add(valueText);
        }
        Row("", category);
        // The update date is converted to local time before formatting, and the version is shown
        // alone when there is no date.
        Row("รุ่นบนเว็บ", family.UpdatedAt is { } updated ? $"{family.Version} · อัปเดต {updated.ToLocalTime().ToString("d MMM yyyy", culture)}" : family.Version.ToString(culture));
        Row("ในโมเดลนี้", _library.VersionInModel(family.Id) is { } version ? $"รุ่น {version}" : "ยังไม่มี");
        // FileSize is treated as bytes and shown in MB with one decimal. For example, 3_670_016 /
        // 1_048_576 = 3.5, which gives "3.5 MB".
        Row("บันทึกจาก", (family.RevitVersion is { } release ? "Revit " + release + " · " : string.Empty) + (family.FileSize / 1_048_576.0).ToString("0.0") + " MB");
        facts.Children.Add(info);
        // A locked family gets the premium-rights warning. Otherwise an outdated family that has a
        // change note gets that note as a non-warning banner.
        if (locked)
        {
            facts.Children.Add(Parts.Gap(10));
            facts.Children.Add(Banner("แฟมิลี่พรีเมียมใช้ได้เมื่อมีสิทธิ์ OBTALIX Revit (ทดลอง · รายเดือน · รายปี · แถมกับคอร์ส)"));
        }
        else if (status is FamilyInModel.Outdated && family.ChangeNote is { } note)
        {
            facts.Children.Add(Parts.Gap(10));
            facts.Children.Add(Banner($"รุ่น {family.Version}: {note}", warning: false));
        }

        DockPanel header = new();
        DockPanel.SetDock(picture, Dock.Left);
        header.Children.Add(picture);
        header.Children.Add(facts);
        panel.Children.Add(header);
        if (_library.Message is { } message)
        {
            panel.Children.Add(Parts.Gap(12));
            panel.Children.Add(Banner(message));
        }
        panel.Children.Add(Parts.Gap(12));
        // The closing note matches the primary button: buy for locked families, overwrite for
        // outdated ones, place for current ones, and load-then-place otherwise.
        panel.Children.Add(GlassWindow.Note(locked ? "ซื้อหรือต่ออายุ = เปิดหน้าแผนราคาบนเว็บ · มีสิทธิ์แล้วเปิดหน้านี้ใหม่เพื่อโหลด"
            : status switch
            {
                FamilyInModel.Outdated => "อัปเดตในโมเดล = โหลดรุ่นใหม่ทับ type เดิม ชิ้นที่วางไว้เปลี่ยนตาม · undo เดียว",
                FamilyInModel.Current => "มีในโมเดลแล้ว — วางในวิวจะเริ่มวางแฟมิลี่นี้ในวิวที่เปิดอยู่",
                _ => "โหลดเข้าโมเดลแล้วเริ่มวางในวิวที่เปิดอยู่ทันที แบบปุ่ม Place ของ Revit · กด Esc เมื่อวางเสร็จ",
            }));
        return panel;
    }

    /// <summary>
    /// Static start prompt shown before any category or search is chosen.
    /// </summary>
    private static UIElement Start()
    {
        StackPanel panel = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 0) };
        Path mark = Icons.Shape(AllShape, 36, Arctic.Brush("Disabled"), 1.3);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(mark);
        panel.Children.Add(Parts.Gap(10));
        panel.Children.Add(new TextBlock { Text = "เลือกหมวดทางซ้าย หรือค้นหาทั้งคลัง", FontSize = 14, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(Parts.Gap(4));
        panel.Children.Add(new TextBlock { Text = "ติ๊กได้ข้ามหมวด — ปุ่มโหลดด้านล่างนับรวมทุกหมวด", FontSize = 12, Foreground = Arctic.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// The session message, when present, replaces the default line under the title; the button
    /// hands control to the account tab through _toAccount.
    /// </summary>
    private UIElement SignedOut()
    {
        StackPanel panel = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0) };
        panel.Children.Add(Icons.Shape("M11 3a8 8 0 1 0 0.01 0z M3 11h16 M11 3c-3 3.6-3 12.4 0 16 M11 3c3 3.6 3 12.4 0 16 M14 17l4.5-2.2 4.5 2.2v4.6L18.5 24 14 21.6z M14 17l4.5 2.2 4.5-2.2 M18.5 19.2V24", 40, Arctic.Brush("Accent"), 1.4));
        panel.Children.Add(Parts.Gap(10));
        panel.Children.Add(new TextBlock { Text = "เข้าสู่ระบบก่อนเพื่อใช้คลังแฟมิลี่", FontSize = 16, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(Parts.Gap(6));
        panel.Children.Add(new TextBlock { Text = _library.Message ?? "คลังแฟมิลี่ออนไลน์ใช้ได้ทุกคนที่เข้าสู่ระบบ add-in", Foreground = Arctic.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(Parts.Gap(16));
        Button account = GlassWindow.PrimaryButton("ไปที่แท็บบัญชี");
        account.HorizontalAlignment = HorizontalAlignment.Center;
        account.Click += (_, _) => _toAccount();
        panel.Children.Add(account);
        return panel;
    }

    /// <summary>
    /// The key includes version and URL, so a new version or a changed image address fetches again
    /// while older entries stay in the cache. The placeholder sits under the Image in one Grid and
    /// hides only once a picture arrives.
    /// </summary>
    private UIElement Picture(CatalogFamily family, double size)
    {
        string key = family.Id + "-" + family.Version + "-" + family.ImageUrl;
        Image image = new() { Width = size, Height = size, Stretch = Stretch.Uniform, Margin = new Thickness(6) };
        Path placeholder = Icons.Shape("M11 3a8 8 0 1 0 0.01 0z M3 11h16 M11 3c-3 3.6-3 12.4 0 16 M11 3c3 3.6 3 12.4 0 16 M14 17l4.5-2.2 4.5 2.2v4.6L18.5 24 14 21.6z M14 17l4.5 2.2 4.5-2.2 M18.5 19.2V24",
            size * 0.4, Arctic.Brush("Disabled"), 1.2);
        Grid frame = new();
        frame.Children.Add(placeholder);
        frame.Children.Add(image);
        // A cached null leaves the placeholder visible and starts no new fetch.
        if (_images.TryGetValue(key, out ImageSource? cached))
        {
            image.Source = cached;
            placeholder.Visibility = cached is null ? Visibility.Visible : Visibility.Collapsed;
            return frame;
        }
        // Once a fetch fails, the null stays, so later rebuilds never retry that key.
        _images[key] = null;    // จำไว้ทั้งตอนโหลด/โหลดไม่ได้ ไม่งั้นเลื่อนทีดึงสดทั้งคลัง
        // The completion writes to the Image created in this call. A card rebuilt while the fetch
        // is running reads the null entry and shows its picture only at the next rebuild after the
        // fetch finishes.
        OnlineDialog.Run(async () =>
        {
            ImageSource? frozen = Load(await _library.ImageAsync(family));
            _images[key] = frozen;
            image.Source = frozen;
            if (frozen is not null) placeholder.Visibility = Visibility.Collapsed;
        });
        return frame;
    }

    /// <summary>
    /// Returns null for a null path, a missing file, or any decode exception, so callers only have
    /// to handle null.
    /// </summary>
    internal static ImageSource? Load(string? path)
    {
        if (path is null || !System.IO.File.Exists(path)) return null;
        try
        {
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards;
            // Freeze makes the bitmap usable from any thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // With only DecodePixelWidth set, WPF scales the decoded height to keep the aspect
            // ratio.
            bitmap.DecodePixelWidth = 440;    // รูปการ์ดเล็ก — ไม่ต้องถอดเต็มขนาดขึ้น RAM
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-premium tiers get the green free pill. A premium family the user has rights to gets the
    /// plain premium pill, and a locked one also gets a key icon and a rights tooltip.
    /// </summary>
    private static Border TierPill(FamilyTier tier, bool locked = false)
    {
        if (tier is not FamilyTier.Premium) return Pill("ฟรี", "Success");
        Border pill = Pill("พรีเมียม", "Warning");
        if (!locked) return pill;
        // ไอคอนกุญแจ: ไม่มีสิทธิ์ = ล็อก
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        Path key = Icons.Shape("M5 11h14v10H5z M8 11V7a4 4 0 0 1 8 0v4", 11, Arctic.Brush("Warning"), 2);
        key.Margin = new Thickness(0, 0, 4, 0);
        key.VerticalAlignment = VerticalAlignment.Center;
        // The existing TextBlock is taken out of the pill by replacing pill.Child with the row
        // before it is added to the row, because an element can have only one logical parent.
        UIElement text = pill.Child!;
        pill.Child = row;
        row.Children.Add(key);
        row.Children.Add(text);
        pill.ToolTip = "ต้องมีสิทธิ์ OBTALIX Revit";
        return pill;
    }

    /// <summary>
    /// The tone names a theme brush. A soft pill uses the tone plus "Soft" as background with
    /// tone-coloured text, and a solid pill uses the tone itself with OnAccent text.
    /// </summary>
    internal static Border Pill(string text, string tone, bool solid = false) => new()
    {
        Background = solid ? Arctic.Brush(tone) : Arctic.Brush(tone + "Soft"),
        CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 2), HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, FontSize = 11, Foreground = solid ? Arctic.Brush("OnAccent") : Arctic.Brush(tone) },
    };

    /// <summary>
    /// The warning style uses the warning brushes, and warning: false uses the neutral soft
    /// background with normal text.
    /// </summary>
    internal static Border Banner(string text, bool warning = true) => new()
    {
        Background = Arctic.Brush(warning ? "WarningSoft" : "Soft"), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12, 7, 12, 8), Margin = new Thickness(0, 0, 0, 10),
        Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Arctic.Brush(warning ? "Warning" : "Text") },
    };

    /// <summary>UniformGrid ของการ์ด เริ่มที่ 3 คอลัมน์</summary>
    private sealed class UniformGrid3
    {
        /// <summary>
        /// Starts at 3 columns, but the page's SizeChanged handler replaces Columns whenever the
        /// width changes.
        /// </summary>
        public System.Windows.Controls.Primitives.UniformGrid Panel { get; } = new() { Columns = 3, VerticalAlignment = VerticalAlignment.Top };

        public void Clear() => Panel.Children.Clear();

        public void Add(UIElement element) => Panel.Children.Add(element);
    }
}
