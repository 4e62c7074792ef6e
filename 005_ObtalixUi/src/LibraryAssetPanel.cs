/*
 * Builds a WPF side panel for browsing an online family library held by a LibraryAssetSession. It
 * has a left rail of shelf and category buttons with a sync button, a header with title, count and
 * a grid/list toggle, a search capsule, a back row, the card area and a footer. The session holds
 * all browsing state. Each Changed event is merged by Queue into one dispatched Update, which
 * clears and rebuilds the rail, the view toggle and every card from the session's current lists.
 * Cards and type rows send user actions back through session methods or through the drag, place,
 * load and open-online callbacks given to the constructor. Thumbnails are fetched once per key
 * through Picture's shared cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;
using Wpf = System.Windows;
using Wpfc = System.Windows.Controls;
using Wpfcp = System.Windows.Controls.Primitives;
using Wpfdx = System.Windows.Documents;
using Wpfi = System.Windows.Input;
using Wpfm = System.Windows.Media;
using Wpfs = System.Windows.Shapes;

namespace Obtalix.Ui;

/// <summary>
/// "Library Asset" — แผงต่อยอดเข้ามาทางขวาของ Family Editor / Type Editor.
/// หน้าตาเหมือน Properties (แถบ icon ซ้าย · หัวแผง · การ์ดแบบ Asset) แต่ใช้ภาษา
/// renderer คลัง online เดมของ <see cref="OnlineLibraryView"/>; logic ยังเป็น
/// <see cref="LibraryAssetSession"/> ตัวเดิม นี่เป็น "วิธีการมอง" เท่านั้น.
/// </summary>
public sealed class LibraryAssetPanel
{
    const string RecentShape = "M12 3a9 9 0 1 0 .01 0z M12 7v5l3 2";
    const string HeartShape = "M12 20s-7.5-4.6-7.5-10.2A4.3 4.3 0 0 1 12 7.4a4.3 4.3 0 0 1 7.5 2.4C19.5 15.4 12 20 12 20z";

    readonly LibraryAssetSession _session;
    /// <summary>
    /// Drag and place callbacks get the family id and a type name; family-level cards pass a null
    /// type name, so receivers must accept null there.
    /// </summary>
    readonly Action<int, string> _drag;
    readonly Action<int, string> _place;
    readonly Action _openOnline;
    /// <summary>
    /// Optional load callback; when it is null, the load and download buttons still run their
    /// session work but load nothing into the model.
    /// </summary>
    readonly Action<int, string>? _load;
    /// <summary>
    /// Thumbnail cache keyed by family id, version and image source. A null value marks a fetch
    /// still running, or one that finished without an image.
    /// </summary>
    readonly Dictionary<string, Wpfm.ImageSource> _images = new();
    /// <summary>
    /// Callbacks from thumbnails created while their key's fetch was still running; Picture runs
    /// and removes them when the fetch completes.
    /// </summary>
    readonly Dictionary<string, List<Action<Wpfm.ImageSource?>>> _waiting = new();
    /// <summary>
    /// Rail content is rebuilt by FillRail on every Update; the sync button sits outside it and is
    /// built once.
    /// </summary>
    readonly Wpfc.StackPanel _rail = new() { Margin = new(0, 8, 0, 8) };
    readonly Wpfc.TextBlock _title = new()
    {
        FontSize = 14, FontWeight = Wpf.FontWeights.SemiBold,
        VerticalAlignment = Wpf.VerticalAlignment.Center
    };
    /// <summary>
    /// Holds the back row only while the session reports a BackTitle; otherwise its content is null
    /// and it takes no space.
    /// </summary>
    readonly Wpfc.ContentControl _back = new Wpfc.ContentControl { VerticalAlignment = Wpf.VerticalAlignment.Center };
    readonly Wpfc.TextBlock _count = new()
    {
        FontSize = 11.5, VerticalAlignment = Wpf.VerticalAlignment.Center
    };
    /// <summary>
    /// Receives folder rows, group headings, card grids or type rows. Update clears it fully each
    /// time, so no card survives a rebuild.
    /// </summary>
    readonly Wpfc.StackPanel _cards = new() { VerticalAlignment = Wpf.VerticalAlignment.Top };
    /// <summary>
    /// Every card or type-row frame currently shown, so a new pick can reset all their borders
    /// before highlighting one.
    /// </summary>
    readonly List<Wpfc.Border> _cardFrames = new();
    /// <summary>
    /// Grids built by the last Update, kept so a width change can resize them and reset their
    /// column count without a rebuild.
    /// </summary>
    readonly List<Wpfcp.UniformGrid> _grids = new();
    readonly Wpfc.StackPanel _views = new() { Orientation = Wpfc.Orientation.Horizontal, VerticalAlignment = Wpf.VerticalAlignment.Center };
    const string GridShape = "M4 4h7v7H4z M13 4h7v7h-7z M4 13h7v7H4z M13 13h7v7h-7z";  // 2x2 squares
    const string ListShape = "M4 5h4v4H4z M4 15h4v4H4z M11 7h9 M11 17h9";              // rows
    /// <summary>
    /// Grid column count from the last card-area width, clamped to 3..5; it starts at 3 before the
    /// first layout pass.
    /// </summary>
    int _columns = 3;
    readonly Wpfc.ContentControl _empty = new();
    readonly Wpfc.TextBlock _foot = new()
    {
        FontSize = 11.5, TextWrapping = Wpf.TextWrapping.Wrap,
        VerticalAlignment = Wpf.VerticalAlignment.Center
    };
    /// <summary>
    /// Holds the sign-in link only when the library is signed out; it is cleared in every other
    /// state.
    /// </summary>
    readonly Wpfc.ContentControl _footAction = new();
    readonly Wpfc.DockPanel _root = new();
    string? _picked;                                        // รหัส item : ชื่อ Type — การ์ดที่ "เลือก" ไว้เตรียมลง
    bool _queued;                                           // กันเขียนรัว: เหตุการณ์พรืดเดียว = ค่อยเขียน dispatch เดียว
    const string DownShape = "M12 4v11 M7 10l5 5 5-5 M5 19h14";   // ลูกศรลง = ดาวน์โหลด (ปุ่มปลุกมือ)
    const string OpenShape = "M9 6l6 6-6 6";
    /// <summary>
    /// True while a user-started sync is running. It blocks a second sync and shows the sync button
    /// as busy.
    /// </summary>
    bool _syncing;

    /// <summary>
    /// Root element the host places in its window; everything else hangs under it.
    /// </summary>
    public Wpf.FrameworkElement Element => _root;

    public LibraryAssetPanel(
        LibraryAssetSession session,
        Action<int, string> drag,
        Action<int, string> place,
        Action openOnline,
        Action<int, string>? load = null)
    {
        // The session and callbacks must be stored before any UI is built, because RailWithSync
        // and Update below read them.
        _session = session;
        _drag = drag;
        _place = place;
        _openOnline = openOnline;
        _load = load;

        // เทคนิค Properties เดิม: ลำดับเด็ก = ลำดับวาง · แถบไอคอนจอดซ้าย · เนื้อหาต่อด้วย DockPanel
        _root.Background = Arctic.Brush("Field");
        _count.Foreground = Arctic.Brush("Muted");
        _foot.Foreground = Arctic.Brush("Muted");
        var rail = new Wpfc.Border
        {
            Width = 44,
            Background = Arctic.Brush("Ground"),
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new(0, 0, 1, 0),
            Child = RailWithSync()
        };
        Wpfc.DockPanel.SetDock(rail, Wpfc.Dock.Left);
        _root.Children.Add(rail);

        var body = new Wpfc.DockPanel();
        var header = new Wpfc.DockPanel { Margin = new(10, 8, 10, 6) };
        // Views is docked right before the count, so the count sits just left of the toggle and
        // the title, added last, fills the remaining width.
        Wpfc.DockPanel.SetDock(_views, Wpfc.Dock.Right);
        header.Children.Add(_views);
        _count.Margin = new(0, 0, 8, 0);
        Wpfc.DockPanel.SetDock(_count, Wpfc.Dock.Right);
        header.Children.Add(_count);
        _title.TextTrimming = Wpf.TextTrimming.CharacterEllipsis;
        header.Children.Add(_title);
        Wpfc.DockPanel.SetDock(header, Wpfc.Dock.Top);
        body.Children.Add(header);
        // The search box is built once here and never rebuilt by Update, so typed text and focus
        // survive every refresh.
        var search = SearchCapsule();
        Wpfc.DockPanel.SetDock(search, Wpfc.Dock.Top);
        body.Children.Add(search);
        _back.Margin = new(10, 0, 10, 8);
        Wpfc.DockPanel.SetDock(_back, Wpfc.Dock.Top);
        body.Children.Add(_back);
        var foot = new Wpfc.DockPanel { Margin = new(10, 6, 10, 7) };
        Wpfc.DockPanel.SetDock(_footAction, Wpfc.Dock.Right);
        foot.Children.Add(_footAction);
        foot.Children.Add(_foot);
        // The footer is docked to the bottom before the card area is added, so the card area fills
        // the space between the back row and the footer.
        var footBar = new Wpfc.Border
        {
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new(0, 1, 0, 0),
            Child = foot
        };
        Wpfc.DockPanel.SetDock(footBar, Wpfc.Dock.Bottom);
        body.Children.Add(footBar);
        var cardArea = new Wpfc.Grid();
        // The empty-state message is added after the ScrollViewer in the same Grid cell, so it
        // draws over the cards area. Empty messages are not hit-testable, so clicks pass through.
        cardArea.Children.Add(new Wpfc.ScrollViewer { Content = _cards, Padding = new(10, 0, 4, 8), VerticalScrollBarVisibility = Wpfc.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Wpfc.ScrollBarVisibility.Disabled });
        cardArea.Children.Add(_empty);
        body.Children.Add(cardArea);
        _root.Children.Add(body);
        // Resizes existing grids without rebuilding cards. Width 400 gives 400/110 = 3.6, so 3
        // columns; 600 gives 5.45, so 5; 250 gives 2, clamped up to 3. List view forces one
        // column.
        _cards.SizeChanged += (_, e) =>
        {
            _columns = Math.Clamp((int)(e.NewSize.Width / 110), 3, 5);
            foreach (var g in _grids)
            {
                g.Width = e.NewSize.Width;
                g.Columns = _session.ListView ? 1 : _columns;
            }
        };
        // Changed goes through Queue, so a burst of changes causes one Update.
        _session.Changed += Queue;
        // Builds the first view right away so the panel has content before any session change.
        Update();
    }

    /// <summary>เตือนได้รัว (เปิดงาน = ImageLoaded+TypeLoaded) -- เขียนครั้งเดียวต่อรอบ</summary>
    void Queue()
    {
        // Coalesces: while a dispatched Update is pending, further calls do nothing. The flag is
        // cleared inside the dispatched action before Update runs, so changes raised during Update
        // queue a fresh pass.
        if (_queued) return;
        _queued = true;
        // BeginInvoke runs Update later on the panel's dispatcher thread, after the current work
        // finishes.
        _root.Dispatcher.BeginInvoke(() => { _queued = false; Update(); });
    }

    void Update()
    {
        var library = _session.Library;
        // The rail and view toggle are rebuilt each pass so their highlighted item follows the
        // session's current shelf, category and view mode.
        FillRail();
        FillViews();
        _title.Text = _session.ShelfTitle;
        _back.Content = _session.BackTitle is { } main ? BackRow(main, _session.ShelfTitle) : null;
        var list = _session.ListView;
        var cards = _session.Cards;
        var folders = _session.Folders;
        // Counts loose cards plus the families inside each folder. Example: 4 cards and folders of
        // 10 and 2 gives 16. The count is blank while signed out.
        _count.Text = library.State != LibraryState.SignedOut
            ? $"{cards.Count + folders.Sum(f => f.Count)} แฟมิลี่" : string.Empty;
        // All three lists are cleared together, so _cardFrames and _grids only ever point at what
        // is currently shown.
        _cards.Children.Clear();
        _cardFrames.Clear();
        _grids.Clear();
        // แฟมิลีเปิดอยู่ = มุมมอง Type
        if (_session.OpenFamily is { } of) { ShowTypes(of); return; }
        if (folders.Count > 0)
        {
            // Folders are shown two per row above the card groups.
            var folderRow = new Wpfcp.UniformGrid
            {
                Columns = 2, VerticalAlignment = Wpf.VerticalAlignment.Top,
                Margin = new(0, 0, 0, 8)
            };
            foreach (var folder in folders)
                folderRow.Children.Add(Folder(folder));
            _cards.Children.Add(folderRow);
        }
        var groups = _session.Groups;
        foreach (var g in groups)
        {
            // A heading is shown for each titled group, except when SubId is set and there is
            // exactly one group. The first heading gets no top margin, so the list starts flush.
            if (g.Title is { } title && (_session.SubId is null || groups.Count != 1))
                _cards.Children.Add(new Wpfc.TextBlock
                {
                    Text = $"{title}  ·  {g.Cards.Count}", FontSize = 12, FontWeight = Wpf.FontWeights.SemiBold,
                    Foreground = Arctic.Brush("Muted"),
                    Margin = new(2, _cards.Children.Count == 0 ? 0 : 6, 0, 6)
                });
            var grid = new Wpfcp.UniformGrid
            {
                Columns = list ? 1 : _columns,
                VerticalAlignment = Wpf.VerticalAlignment.Top,
                HorizontalAlignment = Wpf.HorizontalAlignment.Left
            };
            // ActualWidth is 0 before the first layout pass. The card-area SizeChanged handler
            // later sets the real width on every grid in _grids.
            grid.Width = Math.Max(0, _cards.ActualWidth);
            _grids.Add(grid);
            foreach (var card in g.Cards)
            {
                var frame = Card(card, list);
                _cardFrames.Add(frame);
                grid.Children.Add(frame);
            }
            _cards.Children.Add(grid);
        }
        // Arm order matters. Signed-out always wins. Loading shows its message only while there
        // are no cards, even if folders exist. Otherwise any card or folder hides the message, and
        // an empty view gets a shelf-specific hint, or a no-match hint when a search is active.
        _empty.Content = library.State switch
        {
            LibraryState.SignedOut => Empty("เข้าสู่ระบบ OBTALIX ออนไลน์ก่อน แล้วคลังแฟมิลี่จะขึ้นที่นี่"),
            LibraryState.Loading when cards.Count == 0 => Empty("กำลังอ่านคลัง…"),
            _ when cards.Count > 0 || folders.Count > 0 => null,
            _ => Empty(_session.Shelf switch
            {
                AssetShelf.Recent => "ยังไม่ได้วางแฟมิลี่จากคลัง",
                AssetShelf.Favourites => "กด ♥ บนการ์ดเพื่อเก็บไว้ที่นี่",
                _ => _session.Search.Length > 0 ? "ไม่พบแฟมิลี่ที่ค้น" : "หมวดนี้ยังไม่มีแฟมิลี่"
            })
        };
        // A session message, when present, replaces the default footer text in every state.
        _foot.Text = library.State switch
        {
            LibraryState.SignedOut => _session.Message ?? "ยังไม่ได้เข้าสู่ระบบ",
            LibraryState.Offline => _session.Message ?? "ออฟไลน์",
            _ => _session.Message ?? "ลากการ์ดลงวิว แล้วคลิกวาง · ดับเบิลคลิก = วางเลย"
        };
        // The sign-in link is created fresh each pass; clicking it only invokes the open-online
        // callback.
        if (library.State == LibraryState.SignedOut)
        {
            var login = Kit.Link("เข้าสู่ระบบ");
            login.Click += (_, _) => _openOnline();
            _footAction.Content = login;
        }
        else _footAction.Content = null;
    }

    /// <summary>แฟมิเปิดอยู่ = การ์ด Type (มุมมอง Nova): ลาก/ดับเบิลคลิกลงวิว — ลงแค่ Type เดียวในแฟม</summary>
    void ShowTypes(CatalogFamily family)
    {
        // Lists the open family's types as full-width rows rather than grids, so no grid is added
        // to _grids and resizing leaves these rows alone.
        var types = _session.FamilyTypes;
        _count.Text = $"{types.Count} Type";
        foreach (var type in types)
        {
            var frame = TypeRow(family, type);
            _cardFrames.Add(frame);
            _cards.Children.Add(frame);
        }
        // With zero types, the message names a failed search.
        _empty.Content = types.Count == 0 ? Empty("ไม่พบ Type ที่ค้น") : null;
        _foot.Text = _session.Message ?? "ลาก Type ลงวิว แล้วคลิกวาง · ดับเบิลคลิก = วางเลย";
        _footAction.Content = null;
    }

    /// <summary>
    /// Builds one selectable, draggable row for a single type of the open family. A single click
    /// picks it, a double click places it, and a drag past the system threshold starts a drag.
    /// </summary>
    Wpfc.Border TypeRow(CatalogFamily family, FamilyTypeItem type)
    {
        var famId = family.Id;
        const double size = 36;
        var row = new Wpfc.DockPanel();
        var thumb = new Wpfc.Border
        {
            Width = size, Height = size, CornerRadius = new(4),
            Background = Arctic.Brush("Ground"), ClipToBounds = true,
            Margin = new(0, 0, 9, 0),
            Child = Picture(family)
        };
        Wpfc.DockPanel.SetDock(thumb, Wpfc.Dock.Left);
        row.Children.Add(thumb);
        // Types already in the model get a loaded badge; the rest get a load-only button that runs
        // the load callback.
        var action = type.InModel ? Badge("✓ โหลดแล้ว", "Success") : LoadButton(famId, type.Name);
        action.VerticalAlignment = Wpf.VerticalAlignment.Center;
        action.Margin = new(6, 0, 0, 0);
        Wpfc.DockPanel.SetDock(action, Wpfc.Dock.Right);
        row.Children.Add(action);
        row.Children.Add(new Wpfc.TextBlock
        {
            Text = type.Name, FontSize = 12, VerticalAlignment = Wpf.VerticalAlignment.Center,
            TextTrimming = Wpf.TextTrimming.CharacterEllipsis
        });
        // The pick key is "famId:typeName". It shares _picked with family cards, so the highlight
        // moves across both views and is restored on rebuild.
        var pickKey = $"{famId}:{type.Name}";
        var picked = _picked == pickKey;
        var frame = new Wpfc.Border
        {
            Background = Arctic.Brush("Field"),
            BorderBrush = picked ? Arctic.Brush("Accent") : Arctic.Brush("Hairline"),
            BorderThickness = new Wpf.Thickness(picked ? 2 : 1), CornerRadius = new(6),
            Margin = new(0, 0, 6, 5), Padding = new(5, 4, 8, 4),
            Child = row, Cursor = Wpfi.Cursors.SizeAll, ToolTip = type.Name
        };
        Wpf.Automation.AutomationProperties.SetName(frame, type.Name);
        Wpf.Point? down = null;
        frame.MouseLeftButtonDown += (_, e) =>
        {
            // The first press of a double click has already picked the row. The second press
            // places the type and clears the drag origin so a later move cannot start a drag.
            if (e.ClickCount == 2) { down = null; _place(famId, type.Name); return; }
            down = e.GetPosition(frame);
            if (_picked != pickKey)
            {
                _picked = pickKey;
                // Resets every shown frame before highlighting this one, so only one border is
                // accented.
                foreach (var f in _cardFrames) { f.BorderBrush = Arctic.Brush("Hairline"); f.BorderThickness = new(1); }
                frame.BorderBrush = Arctic.Brush("Accent");
                frame.BorderThickness = new(2);
            }
        };
        // Releasing without moving far enough clears the origin, so a later move with the button
        // down cannot start a drag.
        frame.MouseLeftButtonUp += (_, _) => down = null;
        frame.MouseMove += (_, e) =>
        {
            // Dragging needs a recorded press and the left button still down. A move under the
            // system minimum on both axes is ignored.
            if (down is not { } o || e.LeftButton != Wpfi.MouseButtonState.Pressed) return;
            var p = e.GetPosition(frame);
            if (Math.Abs(p.X - o.X) < Wpf.SystemParameters.MinimumHorizontalDragDistance
             && Math.Abs(p.Y - o.Y) < Wpf.SystemParameters.MinimumVerticalDragDistance) return;
            // The origin is cleared before calling drag, so one press starts at most one drag.
            down = null;
            _drag(famId, type.Name);
        };
        return frame;
    }

    /// <summary>ปุ่ม "โหลด" — บน Type ที่ยังไม่โหลด: โหลดอย่างเดียว ไม่วาง</summary>
    Wpfc.Border LoadButton(int id, string typeName)
    {
        // Passes the type name so the load callback loads this exact type; nothing is placed.
        return SmallButton("โหลด", DownShape,
            "โหลด Type นี้เข้าโมเดล (ไม่วาง)", "โหลด " + typeName,
            () => _load?.Invoke(id, typeName));
    }

    /// <summary>ปุ่มจิ๋วเส้น accent (ดาวน์โหลด / ลูกศร=เปิดรายการ Type)</summary>
    static Wpfc.Border SmallButton(string text, string shape, string tip, string name, Action click)
    {
        var row = new Wpfc.StackPanel { Orientation = Wpfc.Orientation.Horizontal };
        var icon = Obtalix.Ui.Theme.Icons.Shape(shape, 11, Arctic.Brush("Accent"), 1.8);
        icon.Margin = new(0, 0, 4, 0);
        icon.VerticalAlignment = Wpf.VerticalAlignment.Center;
        row.Children.Add(icon);
        row.Children.Add(new Wpfc.TextBlock
        {
            Text = text, FontSize = 11, Foreground = Arctic.Brush("Accent"),
            VerticalAlignment = Wpf.VerticalAlignment.Center
        });
        var button = new Wpfc.Border
        {
            BorderBrush = Arctic.Brush("Accent"), BorderThickness = new(1),
            CornerRadius = new(4), Background = Arctic.Brush("Field"),
            Padding = new(7, 2, 8, 3), Cursor = Wpfi.Cursors.Hand, ToolTip = tip, Child = row
        };
        Wpf.Automation.AutomationProperties.SetName(button, name);
        button.MouseEnter += (_, _) => button.Background = Arctic.Brush("Soft");
        button.MouseLeave += (_, _) => button.Background = Arctic.Brush("Field");
        // Marking the press handled stops it from bubbling to the card or row frame underneath, so
        // clicking the button does not pick the card, start a drag or trigger a download.
        button.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // The click runs on release and is also marked handled, for the same reason.
        button.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return button;
    }

    /// <summary>
    /// Chooses the action button for a card, or null for none. Downloading and locked cards get
    /// none.
    /// </summary>
    Wpfc.Border? CardButton(AssetCard card)
    {
        if (card.Kind is AssetCardKind.Downloading or AssetCardKind.Locked) return null;
        var famId = card.Family.Id;
        bool browse;
        // Only a family-level card can offer to open its type list, and only when the family has
        // more than one type. Example: a family with 3 types gets an open button.
        if (card.Type is null)
        {
            var count = _session.TypeCount(card.Family);
            browse = count > 1;
        }
        else browse = false;
        // A card that needs no browsing and is already current in the model gets no button.
        if (!browse && card.InModel == FamilyInModel.Current) return null;
        var name = card.Type?.Name ?? card.Family.Name;
        // Opens the family inside this panel through the session; the type rows then replace the
        // card grids on the next Update.
        if (browse) return SmallButton("เปิด", OpenShape,
            "เปิดรายการ Type ในแผงนี้", "เปิด " + name, () => OnlineDialog.Run(() => _session.OpenFamilyAsync(famId)));
        return SmallButton("ดาวน์โหลด", DownShape,
            "โหลดเข้าโมเดล (ไม่วาง)", "ดาวน์โหลด " + name,
            () => OnlineDialog.Run(async () => { if (await _session.FetchAndOpenAsync(famId) is 0 or 1) _load?.Invoke(famId, card.Type?.Name); }));
    }

    /// <summary>
    /// Builds a clickable folder tile with a glyph, the folder name and its family count. Releasing
    /// the mouse opens the folder in the session.
    /// </summary>
    Wpfc.Border Folder(AssetFolder folder)
    {
        var glyph = new Wpfs.Path
        {
            Data = Wpfm.Geometry.Parse("M0,3 A2,2 0 0 1 2,1 H9 L11,3.5 H22 A2,2 0 0 1 24,5.5 V17 A2,2 0 0 1 22,19 H2 A2,2 0 0 1 0,17 Z"),
            Fill = new Wpfm.SolidColorBrush(Wpfm.Color.FromRgb(0xF5, 0x9E, 0x0B)),
            Width = 26, Height = 21, Stretch = Wpfm.Stretch.Uniform, VerticalAlignment = Wpf.VerticalAlignment.Center,
            Margin = new(0, 0, 9, 0)
        };
        var text = new Wpfc.StackPanel { VerticalAlignment = Wpf.VerticalAlignment.Center };
        text.Children.Add(new Wpfc.TextBlock
        {
            Text = folder.Name, FontSize = 12, FontWeight = Wpf.FontWeights.SemiBold,
            TextWrapping = Wpf.TextWrapping.Wrap, Foreground = Arctic.Brush("Text")
        });
        text.Children.Add(new Wpfc.TextBlock { Text = $"{folder.Count} แฟมิลี่", FontSize = 11, Foreground = Arctic.Brush("Muted") });
        var row = new Wpfc.DockPanel();
        Wpfc.DockPanel.SetDock(glyph, Wpfc.Dock.Left);
        row.Children.Add(glyph);
        row.Children.Add(text);
        var frame = new Wpfc.Border
        {
            Child = row, Padding = new(10, 9, 10, 9), Margin = new(0, 0, 6, 6),
            CornerRadius = new(6), BorderThickness = new(1), BorderBrush = Arctic.Brush("Hairline"),
            Background = Arctic.Brush("Field"), Cursor = Wpfi.Cursors.Hand, ToolTip = "เปิด " + folder.Name
        };
        frame.MouseEnter += (_, _) => frame.BorderBrush = Arctic.Brush("Accent");
        frame.MouseLeave += (_, _) => frame.BorderBrush = Arctic.Brush("Hairline");
        frame.MouseLeftButtonUp += (_, _) => _session.OpenFolder(folder.Id);
        return frame;
    }

    /// <summary>
    /// Builds the back row: a round button that calls session.Back, next to a "main › folder"
    /// breadcrumb with the current folder in bold.
    /// </summary>
    Wpf.FrameworkElement BackRow(string main, string folder)
    {
        var chevron = new Wpfs.Path
        {
            Data = Wpfm.Geometry.Parse("M6,1 L1.5,5.5 L6,10"),
            Stroke = Wpfm.Brushes.White, StrokeThickness = 2,
            StrokeStartLineCap = Wpfm.PenLineCap.Round, StrokeEndLineCap = Wpfm.PenLineCap.Round, StrokeLineJoin = Wpfm.PenLineJoin.Round,
            Width = 8, Height = 11, HorizontalAlignment = Wpf.HorizontalAlignment.Center, VerticalAlignment = Wpf.VerticalAlignment.Center,
            Margin = new(-1, 0, 0, 0)
        };
        var circle = new Wpfc.Border
        {
            Width = 26, Height = 26, CornerRadius = new(13),
            Background = Arctic.Brush("Accent"), Child = chevron,
            Cursor = Wpfi.Cursors.Hand, ToolTip = "กลับไป " + main,
            VerticalAlignment = Wpf.VerticalAlignment.Center,
            Margin = new(0, 0, 8, 0)
        };
        circle.MouseEnter += (_, _) => circle.Background = Arctic.Brush("AccentHover");
        circle.MouseLeave += (_, _) => circle.Background = Arctic.Brush("Accent");
        // Back only changes session state; the panel redraws through Changed and Queue.
        circle.MouseLeftButtonUp += (_, _) => _session.Back();
        Wpf.Automation.AutomationProperties.SetName(circle, "กลับ");
        var label = new Wpfc.TextBlock { FontSize = 12, VerticalAlignment = Wpf.VerticalAlignment.Center, TextTrimming = Wpf.TextTrimming.CharacterEllipsis };
        label.Inlines.Add(new Wpfdx.Run(main) { Foreground = Arctic.Brush("Muted") });
        label.Inlines.Add(new Wpfdx.Run("  ›  ") { Foreground = Arctic.Brush("Muted") });
        label.Inlines.Add(new Wpfdx.Run(folder) { FontWeight = Wpf.FontWeights.SemiBold, Foreground = Arctic.Brush("Text") });
        var row = new Wpfc.DockPanel();
        Wpfc.DockPanel.SetDock(circle, Wpfc.Dock.Left);
        row.Children.Add(circle);
        row.Children.Add(label);
        return row;
    }

    /// <summary>กล่องค้น: แคปซูล 32px ไอคอนแว่น + TextBox เปล่า</summary>
    Wpf.FrameworkElement SearchCapsule()
    {
        var box = new Wpfc.TextBox
        {
            Background = Wpfm.Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
            Margin = new(0), MinHeight = 0,
            VerticalAlignment = Wpf.VerticalAlignment.Center,
            VerticalContentAlignment = Wpf.VerticalAlignment.Center,
            FontSize = 12.5,
            ToolTip = "ค้นหาชื่อ คำอธิบาย หรือชื่อไฟล์ · Esc ล้าง"
        };
        // Removing the style and swapping in a bare template strips the default TextBox border and
        // background, so only the capsule's look shows.
        box.Style = (Wpf.Style?)null;
        box.Template = BareTextBox();
        Wpf.Automation.AutomationProperties.SetName(box, "ค้นหา");
        // The hint sits under the TextBox in the same Grid cell and is not hit-testable, so clicks
        // reach the box. It is collapsed whenever there is text.
        var hint = new Wpfc.TextBlock
        {
            Text = "ค้นหา…", FontSize = 12.5, Foreground = Arctic.Brush("Disabled"),
            VerticalAlignment = Wpf.VerticalAlignment.Center, IsHitTestVisible = false
        };
        var glass = Obtalix.Ui.Theme.Icons.Shape("M11 4a7 7 0 1 0 0.01 0z M20 20l-4-4", 15, Arctic.Brush("Muted"), 1.8);
        glass.Margin = new(0, 0, 7, 0);
        glass.VerticalAlignment = Wpf.VerticalAlignment.Center;
        var stack = new Wpfc.Grid();
        stack.Children.Add(hint);
        stack.Children.Add(box);
        var row = new Wpfc.DockPanel();
        Wpfc.DockPanel.SetDock(glass, Wpfc.Dock.Left);
        row.Children.Add(glass);
        row.Children.Add(stack);
        var capsule = new Wpfc.Border
        {
            Height = 32, CornerRadius = new(16), Background = Arctic.Brush("Ground"),
            BorderBrush = Wpfm.Brushes.Transparent, BorderThickness = new(1),
            Padding = new(12, 0, 12, 0), Cursor = Wpfi.Cursors.IBeam, Child = row
        };
        // The outer border's padding forms a halo ring around the capsule. It is tinted only while
        // the box has keyboard focus.
        var glow = new Wpfc.Border
        {
            CornerRadius = new(19), Padding = new(3),
            Margin = new(7, 0, 7, 7), Child = capsule
        };
        // Reads the focus state fresh on both gain and loss, so the capsule, halo and icon always
        // match the current focus.
        void Light()
        {
            var on = box.IsKeyboardFocused;
            capsule.Background = on ? Obtalix.Ui.Theme.Arctic.Brush("Field") : Obtalix.Ui.Theme.Arctic.Brush("Ground");
            capsule.BorderBrush = on ? Obtalix.Ui.Theme.Arctic.Brush("Accent") : Wpfm.Brushes.Transparent;
            glow.Background = on
                ? new Wpfm.SolidColorBrush(Wpfm.Color.FromArgb(0x1F, 0x1B, 0x5E, 0xA6))
                : Wpfm.Brushes.Transparent;
            glass.Stroke = on ? Obtalix.Ui.Theme.Arctic.Brush("Accent") : Obtalix.Ui.Theme.Arctic.Brush("Muted");
        }
        // Clicking anywhere on the capsule, including the icon, focuses the box. The press is
        // handled so it goes no further.
        capsule.MouseLeftButtonDown += (_, e) => { box.Focus(); e.Handled = true; };
        box.GotKeyboardFocus += (_, _) => Light();
        box.LostKeyboardFocus += (_, _) => Light();
        box.TextChanged += (_, _) =>
        {
            hint.Visibility = box.Text.Length == 0 ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
            // Each keystroke updates the session search, so results follow typing with no submit
            // step.
            _session.SetSearch(box.Text);
        };
        box.KeyDown += (_, e) =>
        {
            // Escape is consumed only when there is text to clear. Clearing raises TextChanged,
            // which resets the session search to empty. On an empty box, Escape is left unhandled.
            if (e.Key != Wpfi.Key.Escape || box.Text.Length == 0) return;
            box.Clear();
            e.Handled = true;
        };
        return glow;
    }

    /// <summary>เท็มเพลต TextBox โล่งสุด (ScrollViewer)</summary>
    static Wpfc.ControlTemplate BareTextBox()
    {
        // TextBox needs a template part named PART_ContentHost to host its editable text. A
        // ScrollViewer with hidden bars gives that part with no visible chrome.
        var factory = new Wpf.FrameworkElementFactory(typeof(Wpfc.ScrollViewer)) { Name = "PART_ContentHost" };
        factory.SetValue(Wpfc.ScrollViewer.HorizontalScrollBarVisibilityProperty, Wpfc.ScrollBarVisibility.Hidden);
        factory.SetValue(Wpfc.ScrollViewer.VerticalScrollBarVisibilityProperty, Wpfc.ScrollBarVisibility.Hidden);
        factory.SetValue(Wpf.FrameworkElement.VerticalAlignmentProperty, Wpf.VerticalAlignment.Center);
        return new Wpfc.ControlTemplate(typeof(Wpfc.TextBox)) { VisualTree = factory };
    }


    /// <summary>
    /// Builds the centered empty-state message. It is not hit-testable, because it lies over the
    /// card ScrollViewer.
    /// </summary>
    static Wpf.UIElement Empty(string text) => new Wpfc.TextBlock
    {
        Text = text,
        Foreground = Arctic.Brush("Muted"),
        TextWrapping = Wpf.TextWrapping.Wrap,
        TextAlignment = Wpf.TextAlignment.Center,
        Margin = new(16, 40, 16, 0),
        IsHitTestVisible = false
    };

    void FillRail()
    {
        // Rebuilt each Update so the active shelf or category gets the on styling.
        _rail.Children.Clear();
        _rail.Children.Add(RailItem(
            "M11 4a7 7 0 1 0 0.01 0z M20 20l-4-4", "ค้นทั้งคลัง",
            _session.Shelf == AssetShelf.Search, _session.ShowSearch));
        _rail.Children.Add(RailItem(RecentShape, "ใช้ล่าสุด", _session.Shelf == AssetShelf.Recent, _session.ShowRecent));
        // The favourites item always draws its icon in the danger tone, whether or not it is
        // active.
        _rail.Children.Add(RailItem(HeartShape, "ชอบ", _session.Shelf == AssetShelf.Favourites, _session.ShowFavourites, true));
        _rail.Children.Add(new Wpfc.Border
        {
            Height = 1, Width = 24, Background = Arctic.Brush("Hairline"),
            Margin = new(0, 4, 0, 6)
        });
        // Categories with a zero count are left out of the rail. Each tooltip shows the name with
        // its count, for example "Doors (12)".
        foreach (var category in _session.MainCategories.Where(c => c.Count > 0))
        {
            // The id is copied to a local so each button's lambda opens its own category.
            var id = category.Id;
            _rail.Children.Add(RailItem(
                LibraryIcons.Path(LibraryIcon.For(category)),
                $"{category.Name} ({category.Count})",
                _session.Shelf == AssetShelf.Category && _session.CategoryId == id,
                () => _session.ShowCategory(id)));
        }
    }

    /// <summary>
    /// Builds one 32px rail button. An active item gets the soft fill and accent outline. The heart
    /// flag overrides the icon colour.
    /// </summary>
    static Wpfc.Border RailItem(string shape, string tip, bool on, Action click, bool heart = false)
    {
        var button = new Wpfc.Border
        {
            Width = 32, Height = 32, CornerRadius = new(6),
            Background = on ? Arctic.Brush("Soft") : Wpfm.Brushes.Transparent,
            BorderBrush = on ? Arctic.Brush("Accent") : Wpfm.Brushes.Transparent,
            BorderThickness = new(1),
            Margin = new(0, 0, 0, 4), HorizontalAlignment = Wpf.HorizontalAlignment.Center,
            Cursor = Wpfi.Cursors.Hand, ToolTip = tip,
            Child = Obtalix.Ui.Theme.Icons.Shape(shape, 18,
                heart ? Arctic.Brush("Danger") : on ? Arctic.Brush("Accent") : Arctic.Brush("Muted"), 1.5)
        };
        Wpf.Automation.AutomationProperties.SetName(button, tip);
        button.MouseLeftButtonUp += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Builds one card in grid or list layout. In grid mode the picture sits on top with badges
    /// over it. In list mode the picture is a fixed 64px square on the left, with badges and the
    /// action button stacked in a right-hand column.
    /// </summary>
    Wpfc.Border Card(AssetCard card, bool list = false)
    {
        var family = card.Family;
        var famId = family.Id;
        var picture = new Wpfc.Grid { Background = Arctic.Brush("Ground") };
        // In grid mode the picture's height follows its width to stay square. The 0.5 tolerance
        // stops tiny rounding differences from triggering endless resize passes.
        if (list) { picture.Width = 64; picture.Height = 64; }
        else picture.SizeChanged += (_, e) =>
        {
            if (Math.Abs(picture.Height - e.NewSize.Width) > 0.5) picture.Height = e.NewSize.Width;
        };
        var lbl = new Wpfc.StackPanel { VerticalAlignment = Wpf.VerticalAlignment.Center, Margin = new(0, 0, 6, 0) };
        // Badges and the heart go over the picture in grid mode, but into the right-hand column in
        // list mode.
        Wpfc.Panel overlay = list ? lbl : picture;
        picture.Children.Add(Picture(family, card.Type));
        var heart = new Wpfc.Border
        {
            Width = 22, Height = 22, Margin = new(3), HorizontalAlignment = Wpf.HorizontalAlignment.Left, VerticalAlignment = Wpf.VerticalAlignment.Top,
            Background = Wpfm.Brushes.Transparent,
            Cursor = Wpfi.Cursors.Hand, ToolTip = card.Favourite ? "เอาออกจากที่ชอบ" : "ชอบ",
            Child = HeartIcon(card.Favourite)
        };
        Wpf.Automation.AutomationProperties.SetName(heart, "ชอบ " + family.Name);
        // The heart handles its own press and release, so toggling a favourite never picks,
        // downloads or drags the card.
        heart.MouseLeftButtonDown += (_, e) => e.Handled = true;
        heart.MouseLeftButtonUp += (_, e) => { e.Handled = true; _session.ToggleFavourite(famId); };
        if (list) heart.HorizontalAlignment = Wpf.HorizontalAlignment.Right;
        overlay.Children.Add(heart);
        var tier = Badge(family.Tier == FamilyTier.Premium ? "พรีเมียม" : "ฟรี", family.Tier == FamilyTier.Premium ? "Warning" : "Success");
        tier.HorizontalAlignment = Wpf.HorizontalAlignment.Right;
        tier.VerticalAlignment = Wpf.VerticalAlignment.Top;
        tier.Margin = list ? new(0, 2, 0, 2) : new(5);
        overlay.Children.Add(tier);
        // State is null for locked cards and for cards with nothing to report, so no bottom badge
        // is added then.
        if (State(card) is { } state)
        {
            state.HorizontalAlignment = Wpf.HorizontalAlignment.Right;
            state.VerticalAlignment = Wpf.VerticalAlignment.Bottom;
            state.Margin = list ? new(0, 2, 0, 0) : new(5);
            overlay.Children.Add(state);
        }
        // Progress runs from 0 to 1. A value of 0 or less shows an indeterminate bar instead of an
        // empty one.
        if (card.Kind == AssetCardKind.Downloading)
            picture.Children.Add(new Wpfc.ProgressBar
            {
                Height = 3, VerticalAlignment = Wpf.VerticalAlignment.Bottom,
                Minimum = 0, Maximum = 1, Value = card.Progress,
                IsIndeterminate = card.Progress <= 0,
                BorderThickness = new Wpf.Thickness(0)
            });
        // Locked cards get a translucent lock overlay that ignores hit-testing, so presses still
        // reach the frame.
        if (card.Kind == AssetCardKind.Locked) picture.Children.Add(new Wpfc.Border
        {
            Background = new Wpfm.SolidColorBrush(Wpfm.Color.FromArgb(0xA8, 0xFF, 0xFF, 0xFF)),
            Child = Obtalix.Ui.Theme.Icons.Shape("M5 11h14v10H5z M8 11V7a4 4 0 0 1 8 0v4", 20, Arctic.Brush("Warning"), 1.8),
            IsHitTestVisible = false
        });
        var panel = new Wpfc.DockPanel();
        var info = list
            ? new Wpfc.StackPanel { Margin = new(9, 4, 6, 4), VerticalAlignment = Wpf.VerticalAlignment.Center }
            : new Wpfc.StackPanel { Margin = new(7, 4, 7, 4) };
        var typeName = card.Type?.Name ?? family.Name;
        // The second line names the type's kind for type cards, or the family description for
        // family cards. It is skipped when blank.
        var note = card.Type is { } entry ? TypeSet.KindName(entry.Kind) : family.Description;
        info.Children.Add(new Wpfc.TextBlock
        {
            Text = typeName, FontSize = 12, FontWeight = Wpf.FontWeights.SemiBold,
            TextTrimming = Wpf.TextTrimming.CharacterEllipsis, ToolTip = typeName
        });
        if (!string.IsNullOrWhiteSpace(note))
            info.Children.Add(new Wpfc.TextBlock
            {
                Text = note, FontSize = 10.5, Foreground = Arctic.Brush("Muted"),
                TextWrapping = Wpf.TextWrapping.Wrap, TextTrimming = Wpf.TextTrimming.CharacterEllipsis, MaxHeight = 30
            });
        var cardButton = CardButton(card);
        if (cardButton is not null) cardButton.HorizontalAlignment = Wpf.HorizontalAlignment.Right;
        // The action button goes into the right-hand column in list mode. In grid mode it is
        // docked to the bottom before the picture is added, so it spans the card's full width.
        if (list && cardButton is not null)
        {
            cardButton.Margin = new(0, 4, 0, 0);
            lbl.Children.Add(cardButton);
        }
        else if (cardButton is not null)
        {
            cardButton.Margin = new(7, 0, 7, 6);
            Wpfc.DockPanel.SetDock(cardButton, Wpfc.Dock.Bottom);
            panel.Children.Add(cardButton);
        }
        var sep = new Wpfc.Border { BorderBrush = Arctic.Brush("Hairline") };
        // The separator border wraps the picture: a right edge in list mode and a bottom edge in
        // grid mode.
        sep.BorderThickness = list ? new(0, 0, 1, 0) : new(0, 0, 0, 1);
        sep.Child = picture;
        Wpfc.DockPanel.SetDock(sep, list ? Wpfc.Dock.Left : Wpfc.Dock.Top);
        panel.Children.Add(sep);
        if (list) { Wpfc.DockPanel.SetDock(lbl, Wpfc.Dock.Right); panel.Children.Add(lbl); }
        // Info is added last, so it fills the space left after the picture and any docked column
        // or button.
        panel.Children.Add(info);
        // A family-level card gets the key "famId:" with an empty type part. A type card matches
        // the "famId:typeName" key format that TypeRow uses.
        var pick = $"{famId}:{card.Type?.Name}";
        var picked = _picked == pick;
        var frame = new Wpfc.Border
        {
            Background = Arctic.Brush("Field"),
            BorderBrush = picked ? Arctic.Brush("Accent") : Arctic.Brush("Hairline"),
            BorderThickness = new Wpf.Thickness(picked ? 2 : 1), CornerRadius = new(6),
            Margin = list ? new(0, 0, 6, 6) : new(0, 0, 6, 8),
            ClipToBounds = true,
            Child = panel,
            Cursor = card.Kind == AssetCardKind.Ready ? Wpfi.Cursors.SizeAll : Wpfi.Cursors.Hand,
            ToolTip = typeName
        };
        Wpf.Automation.AutomationProperties.SetName(frame, typeName);
        Wpf.Point? down = null;
        frame.MouseLeftButtonDown += (_, e) =>
        {
            // A double click places only Ready cards. A type card places its type directly. A
            // family card first opens the family, and it is placed without a type only when
            // OpenFamilyAsync returns 1 or less. A double click on a card that isn't Ready falls
            // through to the single-click code below.
            if (e.ClickCount == 2 && card.Kind == AssetCardKind.Ready)
            {
                down = null;
                if (card.Type is { } ct) _place(famId, ct.Name);
                else OnlineDialog.Run(async () => { if (await _session.OpenFamilyAsync(famId) <= 1) _place(famId, null); });
                return;
            }
            down = e.GetPosition(frame);
            if (_picked != pick)
            {
                _picked = pick;
                foreach (var f in _cardFrames) { f.BorderBrush = Arctic.Brush("Hairline"); f.BorderThickness = new(1); }
                frame.BorderBrush = Arctic.Brush("Accent");
                frame.BorderThickness = new(2);
            }
            // A single press on a card that isn't downloaded yet also starts its download, after
            // picking it.
            if (card.Kind == AssetCardKind.NotDownloaded) OnlineDialog.Run(() => _session.DownloadAsync(famId));
        };
        frame.MouseLeftButtonUp += (_, _) => down = null;
        frame.MouseMove += (_, e) =>
        {
            // Only Ready cards can be dragged. Other kinds keep the press for picking or
            // downloading.
            if (down is not { } o || e.LeftButton != Wpfi.MouseButtonState.Pressed || card.Kind != AssetCardKind.Ready) return;
            var p = e.GetPosition(frame);
            if (Math.Abs(p.X - o.X) < Wpf.SystemParameters.MinimumHorizontalDragDistance
             && Math.Abs(p.Y - o.Y) < Wpf.SystemParameters.MinimumVerticalDragDistance) return;
            down = null;
            _drag(famId, card.Type?.Name);
        };
        return frame;
    }

    /// <summary>
    /// Builds the rail column: scrollable shelf and category buttons, with a separator and a sync
    /// button pinned to the bottom.
    /// </summary>
    Wpf.FrameworkElement RailWithSync()
    {
        var sync = new Wpfc.Border
        {
            Width = 32, Height = 32, CornerRadius = new(6), Margin = new(0, 4, 0, 8),
            HorizontalAlignment = Wpf.HorizontalAlignment.Center,
            Background = Wpfm.Brushes.Transparent,
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new(1),
            Cursor = Wpfi.Cursors.Hand,
            ToolTip = "Sync — อ่านคลังจากเว็บใหม่ (แฟมิลี่ · รูป · หมวด · ไอคอน)"
        };
        Wpf.Automation.AutomationProperties.SetName(sync, "Sync");
        void Paint()
        {
            // The icon shows busy while the library itself is loading, as well as during a
            // user-started sync, so a sync cannot be started on top of a load.
            var busy = _session.Library.State == LibraryState.Loading || _syncing;
            sync.Child = Obtalix.Ui.Theme.Icons.Shape(
                "M20 12a8 8 0 1 1-2.34-5.66 M20 4v5h-5", 17,
                Arctic.Brush(busy ? "Disabled" : "Accent"), 1.7);
            sync.Cursor = busy ? Wpfi.Cursors.Wait : Wpfi.Cursors.Hand;
        }
        Paint();
        sync.MouseLeftButtonUp += (_, _) =>
        {
            // Stops repeat clicks while a sync is running. The flag is set and the button
            // repainted before the async work begins.
            if (_syncing) return;
            _syncing = true; Paint();
            OnlineDialog.Run(async () =>
            {
                // The finally block clears the flag and repaints even if the refresh throws, so
                // the button does not stay stuck as busy.
                try { _session.Tell(null); await _session.RefreshAsync(); }
                finally { _syncing = false; Paint(); }
            });
        };
        // Repaints only the sync icon on each session change. It is dispatched to the UI thread
        // separately from the full rebuild.
        _session.Changed += () => _root.Dispatcher.BeginInvoke(Paint);
        var side = new Wpfc.DockPanel();
        var line = new Wpfc.Border
        {
            Height = 1, Width = 24, Background = Arctic.Brush("Hairline")
        };
        var bottom = new Wpfc.StackPanel();
        bottom.Children.Add(line);
        bottom.Children.Add(sync);
        // The bottom block is docked first, so the scrollable rail fills the remaining height
        // above it.
        Wpfc.DockPanel.SetDock(bottom, Wpfc.Dock.Bottom);
        side.Children.Add(bottom);
        side.Children.Add(new Wpfc.ScrollViewer { Content = _rail, VerticalScrollBarVisibility = Wpfc.ScrollBarVisibility.Auto });
        return side;
    }

    /// <summary>เลือก grid/list — สองช่องต่อกัน</summary>
    void FillViews()
    {
        _views.Children.Clear();
        foreach (var (shape, tip, list) in new[] { (GridShape, "แบบ Grid", false), (ListShape, "แบบ List", true) })
        {
            // Exactly one of the two segments is on, matching the session's current view mode.
            var on = _session.ListView == list;
            var b = new Wpfc.Border
            {
                Width = 26, Height = 24,
                CornerRadius = list ? new(0, 4, 4, 0) : new(4, 0, 0, 4),
                BorderBrush = Arctic.Brush(on ? "Accent" : "Hairline"), BorderThickness = new(1),
                Margin = list ? new(-1, 0, 0, 0) : new(0),
                Background = on ? Arctic.Brush("Soft") : Arctic.Brush("Field"),
                Cursor = Wpfi.Cursors.Hand, ToolTip = tip,
                Child = Obtalix.Ui.Theme.Icons.Shape(shape, 14,
                    Arctic.Brush(on ? "Accent" : "Muted"), 1.6)
            };
            Wpfc.Panel.SetZIndex(b, on ? 1 : 0);
            Wpf.Automation.AutomationProperties.SetName(b, tip);
            // Switching mode only updates the session; cards are rebuilt with the new layout on
            // the next Update.
            b.MouseLeftButtonUp += (_, _) => _session.SetListView(list);
            _views.Children.Add(b);
        }
    }

    /// <summary>
    /// Arm order decides the bottom badge. Locked always shows none, even for a family already in
    /// the model. Current beats outdated, and both beat the not-downloaded hint.
    /// </summary>
    static Wpfc.Border? State(AssetCard card) => card switch
    {
        { Kind: AssetCardKind.Locked } => null,
        { InModel: FamilyInModel.Current } => Badge("✓ โหลดแล้ว", "Success"),
        { InModel: FamilyInModel.Outdated } => Badge("มีรุ่นใหม่", "Accent", true),
        { Kind: AssetCardKind.NotDownloaded } => Badge("☁ คลิกเพื่อโหลด", "Muted"),
        _ => null
    };

    /// <summary>
    /// Builds a small badge. "Muted" uses the field fill with a hairline border. Other tones use
    /// their "Soft" fill, for example "Success" gives SuccessSoft behind Success text. A solid
    /// badge uses the tone as fill with OnAccent text.
    /// </summary>
    static Wpfc.Border Badge(string text, string tone, bool solid = false) => new()
    {
        Background = solid ? Arctic.Brush(tone) : Arctic.Brush(tone is "Muted" ? "Field" : tone + "Soft"),
        BorderBrush = tone is "Muted" ? Arctic.Brush("Hairline") : Wpfm.Brushes.Transparent,
        BorderThickness = new(tone is "Muted" ? 1 : 0),
        CornerRadius = new(4), Padding = new(5, 0, 5, 1),
        IsHitTestVisible = false,
        Child = new Wpfc.TextBlock { Text = text, FontSize = 10, Foreground = solid ? Arctic.Brush("OnAccent") : Arctic.Brush(tone) }
    };

    /// <summary>
    /// Builds the favourite heart. When on, both stroke and fill use the danger tone; when off, it
    /// is only outlined in the disabled tone.
    /// </summary>
    static Wpf.UIElement HeartIcon(bool on)
    {
        var heart = Obtalix.Ui.Theme.Icons.Shape(HeartShape, 15,
            on ? Arctic.Brush("Danger") : Arctic.Brush("Disabled"), 1.6);
        if (on) heart.Fill = Arctic.Brush("Danger");
        return heart;
    }

    Wpf.UIElement Picture(CatalogFamily family, SetType? type = null)
    {
        // The key includes the version and the image source, so a new family version or a
        // different type image gets its own fetch instead of reusing an old picture.
        var key = type is null ? $"{family.Id}-{family.Version}-{family.ImageUrl}"

            : $"{family.Id}-{family.Version}-type-{type.ImagePath}";
        var image = new Wpfc.Image { Stretch = Wpfm.Stretch.Uniform };
        var placeholder = Obtalix.Ui.Theme.Icons.Shape(OnlineLibraryView.CategoryShape(CategoryIcon.Generic), 30,
            Arctic.Brush("Disabled"), 1.2);
        var hold = new Wpfc.Grid { IsHitTestVisible = false };
        hold.Children.Add(placeholder);
        hold.Children.Add(image);
        // A cache hit reuses the stored picture. If the stored value is null and a fetch is still
        // pending, this image also registers to be filled when it ends.
        if (_images.TryGetValue(key, out var loaded))
        {
            image.Source = loaded;
            placeholder.Visibility = loaded is null ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
            if (loaded is null && _waiting.TryGetValue(key, out var waiters))
                waiters.Add(s => { image.Source = s; placeholder.Visibility = s is null ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed; });
            return hold;
        }
        // The null entry and empty waiter list mark this key as being fetched, so thumbnails built
        // for it during the fetch wait instead of starting another one.
        _images[key] = null!;
        _waiting[key] = new();
        OnlineDialog.Run(async () =>
        {
            // Family pictures come from the library's ImageAsync. Type pictures use the type's
            // image path directly.
            string? path = type is null ? await _session.Library.ImageAsync(family) : type.ImagePath;
            var source = OnlineLibraryView.Load(path);
            // The result is cached even when it is null. Later thumbnails for this key then keep
            // the placeholder and do not fetch again.
            _images[key] = source;
            image.Source = source;
            placeholder.Visibility = source is null ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
            // Removing the waiter list before running the callbacks ends the pending state, so no
            // thumbnail created later can still be added to it.
            if (_waiting.Remove(key, out var waiting))
                foreach (var show in waiting) show(source);
        });
        return hold;
    }
}
