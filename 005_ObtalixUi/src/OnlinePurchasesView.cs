using System.Windows.Interop;
using Microsoft.Win32;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// The "ไฟล์ที่ซื้อ" page of the online window: the products bought, each downloaded into the
/// user's library folder once, and inside a product its files by folder — families ticked and
/// loaded together, other files opened one at a time.
/// </summary>
public sealed class OnlinePurchasesView
{
    private readonly PurchasesSession _session;
    private readonly Action _toAccount;
    private readonly ContentControl _body = new() { Focusable = false };

    public OnlinePurchasesView(PurchasesSession session, Action toAccount)
    {
        _session = session;
        _toAccount = toAccount;
    }

    public UIElement Root => _body;

    /// <summary>
    /// Rebuilds the whole page and footer on each call. Signing in comes first, then the folder,
    /// then either one product or the product list.
    /// </summary>
    public void Update(GlassWindow glass)
    {
        var note = GlassWindow.Note(_session.Message ?? string.Empty);
        if (_session.State == LibraryState.SignedOut)
        {
            var signIn = GlassWindow.PrimaryButton("เข้าสู่ระบบ");
            signIn.Click += (_, _) => _toAccount();
            _body.Content = Page("เข้าสู่ระบบเพื่อดูไฟล์ที่ซื้อ");
            glass.SetFooter(note, signIn);
            return;
        }
        if (_session.NeedsFolder)
        {
            var choose = GlassWindow.PrimaryButton("เลือกโฟลเดอร์…");
            choose.Click += (_, _) =>
            {
                var dialog = new OpenFolderDialog { Title = "โฟลเดอร์เก็บไฟล์ที่ซื้อ" };
                // The folder is taken only when the dialog returns true; the dialog is owned by
                // the window that holds this page.
                if (dialog.ShowDialog(Window.GetWindow(_body)) == true) _session.ChooseFolder(dialog.FolderName);
            };
            _body.Content = Page("เลือกโฟลเดอร์ในเครื่องที่จะเก็บไฟล์ที่ซื้อก่อน — ดาวน์โหลดครั้งเดียว เปิดได้ตลอด");
            glass.SetFooter(note, choose);
            return;
        }
        if (_session.Current is { } product) ShowProduct(glass, product, note);
        else ShowProducts(glass, note);
    }

    private static StackPanel Page(string text)
    {
        var page = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        page.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Arctic.Brush("Muted") });
        return page;
    }

    private void ShowProducts(GlassWindow glass, TextBlock note)
    {
        var list = new StackPanel();
        if (_session.Products.Count == 0)
            list.Children.Add(GlassWindow.Note(_session.State == LibraryState.Loading ? "กำลังโหลด…" : "ยังไม่มีสินค้าที่ซื้อ"));
        foreach (var p in _session.Products)
        {
            // A product counts as downloaded when the session has an index for it.
            var downloaded = _session.IndexOf(p.Id) is not null;
            // While a product is busy, its busy text replaces the summary line and its button is
            // disabled.
            var busy = _session.Busy.TryGetValue(p.Id, out var doing) ? doing : null;
            var action = downloaded ? GlassWindow.PrimaryButton("เปิด") : GlassWindow.SecondaryButton("ดาวน์โหลด");
            action.IsDefault = false;
            // A product with no files cannot be downloaded or opened.
            action.IsEnabled = busy is null && p.Files.Count > 0;
            action.Click += (_, _) =>
            {
                // Opening goes straight through; downloading asks first, and "ไว้ทีหลัง" does
                // nothing.
                if (downloaded) OnlineDialog.Run(() => _session.OpenProductAsync(p.Id));
                else if (MessageWindow.Ask(new WindowInteropHelper(glass.Window).Handle, "ไฟล์ที่ซื้อ", "ดาวน์โหลด " + p.Title + "?",
                             _session.DownloadQuestion(p.Id), "ดาวน์โหลด", "ไว้ทีหลัง"))
                    OnlineDialog.Run(() => _session.DownloadAsync(p.Id));
            };
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The action is docked first, so it sits rightmost, with the folder button to its
            // left; the text, added last, fills the remaining width.
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
            if (downloaded)
            {
                var folder = GlassWindow.SecondaryButton("โฟลเดอร์");
                folder.Margin = new Thickness(0, 0, 8, 0);
                folder.Click += (_, _) => _session.OpenFolder(p.Id);
                DockPanel.SetDock(folder, Dock.Right);
                row.Children.Add(folder);
            }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = p.Title, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(GlassWindow.Note(busy ?? $"{p.Kind} · {p.Files.Count} ไฟล์" + (downloaded ? " · อยู่ในเครื่องแล้ว" : "")));
            row.Children.Add(text);
            list.Children.Add(Parts.Card(row));
        }
        _body.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        glass.SetFooter(note);
    }

    private void ShowProduct(GlassWindow glass, PurchasedProduct product, TextBlock note)
    {
        var page = new DockPanel();
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(new TextBlock { Text = product.Title, FontSize = 15, FontWeight = FontWeights.SemiBold });
        var search = new TextBox { Text = _session.Search, Margin = new Thickness(0, 8, 0, 6) };
        // The search text goes to the session on every keystroke.
        search.TextChanged += (_, _) => _session.SetSearch(search.Text);
        head.Children.Add(search);
        var folders = new WrapPanel();
        // A null FolderIndex means "all", so that chip is the one shown selected.
        folders.Children.Add(OnlineLibraryView.Chip("ทั้งหมด", _session.FolderIndex is null, () => _session.SetFolder(null)));
        foreach (var f in _session.CurrentIndex?.Folders ?? [])
            folders.Children.Add(OnlineLibraryView.Chip(f.Name, _session.FolderIndex == f.Id, () => _session.SetFolder(f.Id)));
        head.Children.Add(folders);
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);

        var items = new StackPanel();
        foreach (var item in _session.Visible)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            if (item.Kind == LibraryItemKind.Family)
            {
                // Only families get a tick, for loading together; other kinds are opened one at a
                // time through their own button.
                var tick = new CheckBox { IsChecked = _session.Selected.Contains(item.Path), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                tick.Click += (_, _) => _session.ToggleSelected(item.Path);
                DockPanel.SetDock(tick, Dock.Left);
                row.Children.Add(tick);
            }
            var open = GlassWindow.SecondaryButton(item.Kind switch
            {
                LibraryItemKind.Family => "โหลดเข้าโมเดล",
                LibraryItemKind.Model or LibraryItemKind.Template => "เปิดใน Revit",
                _ => "เปิด",
            });
            open.Click += (_, _) => OnlineDialog.Run(() => _session.OpenAsync(item));
            DockPanel.SetDock(open, Dock.Right);
            row.Children.Add(open);
            row.Children.Add(new TextBlock
            {
                Text = item.Name + (_session.InModel(item) ? "  · มีในโมเดลแล้ว" : ""),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            items.Children.Add(row);
        }
        // Shown when the search or folder filter leaves nothing.
        if (items.Children.Count == 0) items.Children.Add(GlassWindow.Note("ไม่มีไฟล์ที่ตรงกับคำค้น"));
        page.Children.Add(new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _body.Content = page;

        var back = GlassWindow.SecondaryButton("กลับ");
        back.Click += (_, _) => _session.CloseProduct();
        var load = GlassWindow.PrimaryButton($"โหลดที่เลือก ({_session.Selected.Count})");
        // Disabled when nothing is ticked, or while any product has a job running.
        load.IsEnabled = _session.Selected.Count > 0 && _session.Busy.Count == 0;
        load.Click += (_, _) => OnlineDialog.Run(() => _session.LoadSelectedAsync());
        glass.SetFooter(note, back, load);
    }
}
