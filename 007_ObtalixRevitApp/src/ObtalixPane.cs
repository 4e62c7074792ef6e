/*
 * Hosts a Revit dockable pane that shows either the current module content or, once chat is
 * enabled, a tab strip that switches between that content and a chat panel. All state is static
 * and shared. Host is what the pane displays, Work holds the module content, and _body holds
 * whichever tab is active. Register must succeed first, because Put, EnableChat and Dock all
 * return early while _registered is false. Dock routes a workbench's content through Put, and
 * EnableChat rebuilds Host around the tabs. The view and selection events feed the chat its
 * context.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Obtalix.Core.Bridge;
using Obtalix.Ui;

namespace Obtalix.Revit.App;

/// <summary>ห้องเดียวแบบ side pane: <b>แท็บ "งาน"</b> = โมดูลที่เปิดอยู่ ·
/// <b>แท็บ "แชท Claude"</b> = แชท. แถบแท็บลงเฉพาะเมื่อเปิดแชท (<see cref="EnableChat"/>).</summary>
internal static class ObtalixPane
{
    /// <summary>
    /// This fixed Guid is the key that every later GetDockablePane call uses to find the pane
    /// registered under it.
    /// </summary>
    public static readonly DockablePaneId Id = new(new Guid("b1e7a0d4-93c2-4f5e-8a61-7c2d9e4f0a83"));

    /// <summary>
    /// Set only after RegisterDockablePane succeeds. If registration fails, every public entry
    /// point becomes a no-op.
    /// </summary>
    private static bool _registered;
    private static FrameworkElement? _chat;
    private static bool _onChat;
    private static Button? _workTab, _chatTab;
    private static Border? _body;
    /// <summary>
    /// Filled by the ViewActivated and SelectionChanged handlers. They are read only when the chat
    /// panel calls its delegate, so the chat gets the values current at that moment.
    /// </summary>
    private static string? _view, _selection;

    private sealed class Provider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // The same Host border is handed over every time. Content is swapped inside it and
            // never replaces it.
            data.FrameworkElement = Host;
            data.VisibleByDefault = false;            // ไม่แย่งพื้นที่ตั้งแต่ต้น
            data.InitialState ??= new DockablePaneState();
            data.InitialState.DockPosition = DockPosition.Tabbed;
            data.InitialState.TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser; // แปะ tab — ไม่ขโมยหน้าจอ
            data.InitialState.MinimumWidth = 420;
        }
    }

    // Host = สิ่งที่ pane ถือตลอด · Work = ที่พักของเนื้อหางาน
    private static readonly Border Host = new() { Background = Brushes.White };
    private static readonly Border Work = new();

    public static void Register(UIControlledApplication application)
    {
        try
        {
            application.RegisterDockablePane(Id, "OBTALIX", new Provider());
            _registered = true;
            // Hide/Close จากโค้ดรอบ Register ใช้ไม่ได้ → ซ่อนใน Idling แรกเมื่อยังไม่มีงาน
            void Hide(object? sender, IdlingEventArgs e)
            {
                application.Idling -= Hide;
                // Hides only while Work is still empty. If Put supplied content before the first
                // Idling, the pane stays visible.
                try { if (sender is UIApplication ui && Work.Child == null) ui.GetDockablePane(Id).Hide(); }
                catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException)
                { Serilog.Log.Warning(ex, "OBTALIX pane not hidden"); }
            }
            application.Idling += Hide;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException)
        { Serilog.Log.Warning(ex, "OBTALIX pane not registered"); }
    }

    /// <summary>ใส่เนื้อหาในพาเนล (แทนที่เก่า) แล้ว show/hide. ล้าง (content=null) = ซ่อนพาเนล
    /// เว้นแต่กำลังอยู่ที่แท็บแชท. มีเนื้อหาใหม่ = สลับไปแท็บงาน.</summary>
    public static bool Put(UIApplication ui, UIElement? content)
    {
        if (!_registered) return false;
        // Work always receives the content first. The branches below only decide whether Work
        // itself is shown.
        Work.Child = content;
        // Without chat there is no tab strip: the Work border holding the content goes into Host,
        // and null empties the pane.
        if (_chat == null) Host.Child = content == null ? null : Work;
        else if (content != null) ShowTab(chat: false);
        try
        {
            var pane = ui.GetDockablePane(Id);
            // A clear hides the pane unless the chat tab is showing. For example, with content
            // null and _onChat true, the pane is shown rather than hidden.
            if (content == null && !_onChat) pane.Hide(); else pane.Show();
            return true;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException)
        { Serilog.Log.Warning(ex, "OBTALIX pane"); return false; }
    }
    public static bool IsRegistered => _registered;

    /// <summary>เนื้อหางานปัจจุบันในพาเนล.</summary>
    public static UIElement? Content => Work.Child;
    /// <summary>สิ่งที่พาเนลแสดงอยู่จริง (Host).</summary>
    public static UIElement? Shown => Host.Child;

    /// <summary>เปิดแถบแท็บ งาน / แชท Claude บนหัวพาเนล และส่งวิวกับสิ่งที่เลือกให้แชท.</summary>
    public static void EnableChat(UIControlledApplication application, Func<(ClaudeLinkState State, string Project)> state)
    {
        if (!_registered) return;
        ClaudeStatus.Source = state;
        // The delegate is a closure over the fields, so each call returns the latest view title
        // and selection summary.
        _chat = new ClaudeChatPanel(() => (_view, _selection)).Element;
        // แถบแท็บบนหัว pane:
        //   งาน = โมดูลที่เปิดอยู่
        //   แชท Claude = แชท
        var line = new SolidColorBrush(Color.FromRgb(0xD7, 0xE0, 0xEA));

        Button Tab(string words, bool chat)
        {
            // A zero bottom border and a -1 bottom margin make each button overlap the separator
            // line below it by one pixel.
            var b = new Button
            {
                Content = words,
                MinWidth = 0,
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 2, -1),
                BorderBrush = line,
                BorderThickness = new Thickness(1, 1, 1, 0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            System.Windows.Automation.AutomationProperties.SetName(b, words);
            b.Click += (_, _) => ShowTab(chat);
            return b;
        }

        _workTab = Tab("งาน", chat: false);
        _chatTab = Tab("แชท Claude", chat: true);
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 0, 0) };
        strip.Children.Add(_workTab);
        strip.Children.Add(_chatTab);
        var head = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF9, 0xFC)), LastChildFill = false };
        var dot = ClaudeStatus.Chip();
        // The status chip is optional. When Chip returns null, the header holds only the tab
        // strip.
        if (dot != null) { dot.Margin = new Thickness(0, 6, 8, 0); DockPanel.SetDock(dot, System.Windows.Controls.Dock.Right); head.Children.Add(dot); }
        DockPanel.SetDock(strip, System.Windows.Controls.Dock.Left); head.Children.Add(strip);
        // เส้นคั่นกว้างเต็มใต้แถบแท็บ
        var sep = new Border { BorderBrush = line, BorderThickness = new Thickness(0, 0, 0, 1), Child = head };
        _body = new Border();
        var root = new DockPanel();
        DockPanel.SetDock(sep, System.Windows.Controls.Dock.Top);
        root.Children.Add(sep);
        root.Children.Add(_body);
        // Replacing Host's child first detaches Work from Host. Only then does ShowTab place Work
        // inside _body, since a WPF element can have only one parent.
        Host.Child = root;
        // Opens on the chat tab when no module content exists yet, and on the work tab otherwise.
        ShowTab(chat: (Work.Child == null));

        // เปิดแชทจากที่อื่น → สลับไปแท็บแชทแล้วโผล่พาเนล
        ClaudeStatus.Opened += () => RevitTask.Current.Run("แชท Claude", (UIApplication a) =>
        {
            // The tab is switched before the pane is shown, so the pane appears already on the
            // chat tab.
            ShowTab(chat: true);
            try { a.GetDockablePane(Id).Show(); }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException)
            { Serilog.Log.Warning(ex, "OBTALIX pane"); }
        });
        // บริบทที่ส่งให้แชท: วิวที่เปิดอยู่และสิ่งที่เลือก
        application.ViewActivated += (_, e) => _view = e.CurrentActiveView?.Title;
        application.SelectionChanged += (_, e) =>
        {
            // A failure sets the selection to null so the chat does not receive a stale summary.
            try { _selection = Picked(e.GetDocument(), e.GetSelectedElements()); }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
            { _selection = null; }
        };
    }

    /// <summary>สลับแท็บ: แสดงแชทหรืองาน แล้วไฮไลต์ปุ่มแท็บที่เลือก.</summary>
    private static void ShowTab(bool chat)
    {
        // These fields stay null until EnableChat has run, so ShowTab does nothing before then.
        if (_body == null || _workTab == null || _chatTab == null) return;
        _onChat = chat;
        _body.Child = chat ? _chat : Work;
        foreach (var (b, on) in new[] { (_workTab, !chat), (_chatTab, chat) })
        {
            b.Background = on ? Brushes.White : Brushes.Transparent;
            b.FontWeight = on ? FontWeights.Medium : FontWeights.Normal;
        }
    }

    /// <summary>สรุปสิ่งที่เลือก (สูงสุด 2 ชิ้น แล้วนับที่เหลือ) เพื่อส่งเป็นบริบทให้แชท.</summary>
    private static string? Picked(Autodesk.Revit.DB.Document document, ICollection<Autodesk.Revit.DB.ElementId> ids)
    {
        // An empty selection gives null, meaning there is no selection context.
        if (ids.Count == 0) return null;
        // Only the first two ids are looked up, whatever the size of the selection.
        var names = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(ids, 2), id =>
        {
            var e = document.GetElement(id);
            // An id that no longer resolves to an element is shown as just "#" plus its number.
            if (e == null) return $"#{id.Value}";
            var mark = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            // ใช้ Mark ถ้ามี ไม่งั้นใช้ชื่อ element
            return $"{e.Category?.Name} {(string.IsNullOrWhiteSpace(mark) ? e.Name : mark)} #{id.Value}".Trim();
        }));
        // With five ids, the result is the two labels joined by ", " followed by " +3". With two
        // or fewer ids, no count is added.
        return string.Join(", ", names) + (ids.Count > 2 ? $" +{ids.Count - 2}" : "");
    }

    /// <summary>ต่อ workbench เข้าพาเนล: เนื้อหาลงแท็บงาน · Reveal = โผล่พาเนล ·
    /// Closed = ล้างพาเนลถ้าเนื้อหายังเป็นของมัน.</summary>
    public static bool Dock(Obtalix.Ui.BarWorkbench wb, UIApplication app, string name)
    {
        if (!_registered) return false;
        // Holds the content this particular workbench last docked, so that Closed can tell whether
        // it is still the content on show.
        UIElement? mine = null;
        wb.DockInto(content =>
        {
            // Null content is ignored here. Clearing happens only through the Closed handler.
            if (content == null) return;
            mine = content;
            Put(app, content);
        });
        wb.Reveal += () => RevitTask.Current.Run(name, (UIApplication a) =>
        {
            try { a.GetDockablePane(Id).Show(); }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or InvalidOperationException)
            { Serilog.Log.Warning(ex, "OBTALIX pane"); }
        });
        wb.Closed += () => RevitTask.Current.Run(name, a =>
        {
            // ReferenceEquals stops a workbench that closes after another one has replaced the
            // content from clearing the newer one.
            if (mine != null && ReferenceEquals(Work.Child, mine)) Put(a, null);
        });
        return true;
    }
}
