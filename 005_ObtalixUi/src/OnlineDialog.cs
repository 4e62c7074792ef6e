/*
 * Builds the OBTALIX online window, one tabbed WPF window for the account, licence, installed
 * machines, family libraries, purchases, courses and videos, plus a separate release window for
 * add-in updates. Show reuses a window still on screen, builds a new one otherwise, and starts
 * background refreshes after it appears. Build wires every session to one render closure that
 * redraws the tab strip, the current tab and the footer, and each session's Changed event calls
 * that closure on the UI thread. Each tab asks its session to refresh once per signed-in state.
 * Every fire-and-forget async call goes through Run, which turns a thrown exception into a failure
 * message, and all handlers are removed when the window closes.
 */
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Controls = System.Windows.Controls;
using DockPanel = System.Windows.Controls.DockPanel;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;

namespace Obtalix.Ui;

/// <summary>OBTALIX ออนไลน์ — account, family library, purchases, courses and videos in one window.</summary>
public static class OnlineDialog
{
  /// <summary>
  /// The window Show last opened, or null once it has closed; a second Show uses it to bring the
  /// existing window forward instead of opening another.
  /// </summary>
  static Window? _open;

  /// <summary>
  /// Path under the site address that the buy actions open: the family library's buy link and the
  /// licence box's Buy button both resolve it against session.Website.
  /// </summary>
  const string PricingPage = "obtalix-revit";

  /// <summary>The tabs of the window.</summary>
  enum Tab { Account, Families, AddinFamilies, Bought, Courses, Videos }

  /// <summary>lockedCommand: the command the user has no rights to; the licence box names it.
  /// takeover moves the licence to this machine (only the add-in knows how, hence a callback).</summary>
  public static void Show(AccountSession session,
                          FamilyLibrarySession library,
                          PurchasesSession purchases,
                          CoursesSession courses,
                          nint owner,
                          Action<Uri> openInBrowser,
                          Action<Uri, bool>? openInRevit = null,
                          ReleasesSession? releases = null,
                          UpdateSession? updates = null,
                          LicenseSession? license = null,
                          string? lockedCommand = null,
                          Action? takeover = null,
                          IUninstaller? uninstall = null,
                          VideosSession? videos = null,
                          IVideoWindow? player = null,
                          AddinFamilySession? addinFamilies = null,
                          IAiCredit? ai = null,
                          LorrivanDefaultsHost? lorrivan = null)
  {
    // Only a window still on screen is reused. Without a locked command it is just brought to the
    // front; with one it is closed and rebuilt, because the locked command is fixed into the
    // licence box when Build runs.
    if (_open is { IsVisible: true })
    {
      if (lockedCommand is null) { _open.Activate(); return; }
      _open.Close();   // reopened so the licence box names the locked command
    }

    _open = Build(session, library, purchases, courses, owner, openInBrowser,
                  openInRevit: openInRevit, releases: releases, updates: updates,
                  license: license, lockedCommand: lockedCommand, takeover: takeover,
                  uninstall: uninstall, videos: videos, player: player, addinFamilies: addinFamilies,
                  ai: ai, lorrivan: lorrivan);
    // A closed window cannot be shown again, so drop the reference with it
    // or the next tray click does nothing.
    _open.Closed += (_, _) => _open = null;
    _open.Show();

    // The last answer shows now; then it is asked again in the background.
    if (session.State is AccountState.Connected or AccountState.Offline)
    {
      // None of these calls is awaited, so the three requests start one after another without
      // waiting, and a failure in one shows its own message through Run without stopping the
      // others.
      Run(() => session.RefreshAsync());
      Run(() => session.RefreshDevicesAsync());
      if (license is not null) Run(() => license.RefreshAsync());
    }

    // The release check starts even for a signed-out account, unlike the account, device and
    // licence refreshes above.
    if (releases is not null) Run(() => releases.CheckAsync(force: true));
  }

  /// <summary>
  /// Builds the online window without showing it and returns it. startOn picks the first tab,
  /// openFamily opens one family in the library view at once, and now fixes the time the licence
  /// box is judged at; when now is null, the current UTC time is taken again on each redraw.
  /// </summary>
  internal static Window Build(AccountSession session,
                               FamilyLibrarySession library,
                               PurchasesSession purchases,
                               CoursesSession courses,
                               nint owner,
                               Action<Uri> openInBrowser,
                               string startOn = "account",
                               int? openFamily = null,
                               Action<Uri, bool>? openInRevit = null,
                               ReleasesSession? releases = null,
                               UpdateSession? updates = null,
                               LicenseSession? license = null,
                               string? lockedCommand = null,
                               Action? takeover = null,
                               DateTimeOffset? now = null,
                               IUninstaller? uninstall = null,
                               VideosSession? videos = null,
                               IVideoWindow? player = null,
                               AddinFamilySession? addinFamilies = null,
                               IAiCredit? ai = null,
                               LorrivanDefaultsHost? lorrivan = null)
  {
    var glass = new GlassWindow("OBTALIX ออนไลน์",
                                $"เชื่อมกับ {session.Website.Host} · บัญชี คลังแฟมิลี่ ไฟล์ที่ซื้อ และคอร์สของคุณ",
                                "M11 3a8 8 0 1 0 0.01 0z M3 11h16 M11 3c-3 3.6-3 12.4 0 16 M11 3c3 3.6 3 12.4 0 16 M14 17l4.5-2.2 4.5 2.2v4.6L18.5 24 14 21.6z M14 17l4.5 2.2 4.5-2.2 M18.5 19.2V24",
                                680, 700, owner);

    // Unknown names fall back to the account tab, and so do videos and addin-families when their
    // session was not passed, since those tabs only exist with a session. Example: startOn
    // "videos" with videos null gives Tab.Account.
    var tab = startOn switch
    {
      "families" => Tab.Families,
      "bought"   => Tab.Bought,
      "courses"  => Tab.Courses,
      "videos"   when videos is not null => Tab.Videos,
      "addin-families" when addinFamilies is not null => Tab.AddinFamilies,
      _          => Tab.Account
    };
    // Which account state each tab was last refreshed for.
    var askedSignedIn = new Dictionary<Tab, bool>();
    // page holds whichever account-tab view is current (account, signed out or uninstall pending)
    // inside one scroll viewer that is built once; render only swaps page.Content.
    var page = new ContentControl();
    var accountPage = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    // The body is a dock panel: the tab strip docked at the top and the current tab's view filling
    // the rest through content.
    var tabs = new ContentControl();
    var root = new DockPanel();
    DockPanel.SetDock(tabs, Dock.Top);
    root.Children.Add(tabs);
    var content = new ContentControl();
    root.Children.Add(content);
    glass.Body = root;

    // The AI credit badge sits in the header, never in the body or the footer.
    AiKit.AiBadge? aiBadge = null;
    // Null until the first render, so the first redraw always sets the badge; afterwards it holds
    // the signed-in state the badge was last set for.
    bool? aiAskedSignedIn = null;                 // who the last BALANCE read was for
    if (ai is not null)
    {
      aiBadge = new AiKit.AiBadge();
      glass.SetHeaderTool(aiBadge);
    }

    // Replaced below once the views exist.
    Action render = () => { };

    // Why the last uninstall cancel was refused, shown on the pending page.
    string? uninstallWhy = null;

    // The online tools, each a self-contained view, built once per window.
    var libraryView = new OnlineLibraryView(library,
      toAccount: () => { tab = Tab.Account; render(); },
      buy: () => openInBrowser(new Uri(session.Website, PricingPage)));
    // Each view gets a callback that switches to the account tab. render is captured as a
    // variable, so these callbacks reach the full render assigned below, not the empty placeholder
    // they were created next to.
    var purchasesView = new OnlinePurchasesView(purchases, () => { tab = Tab.Account; render(); });
    var coursesView = new OnlineCoursesView(courses, () => { tab = Tab.Account; render(); },
      openInBrowser, openInRevit, player);
    // The add-in family and video views exist only when their sessions were passed; render checks
    // both the session and the view before showing either tab.
    var addinView = addinFamilies is null ? null
      : new OnlineAddinFamilyView(addinFamilies, () => { tab = Tab.Account; render(); });
    var videosView = videos is null ? null
      : new OnlineVideosView(videos, () => { tab = Tab.Account; render(); }, openInBrowser, openInRevit,
                             session.Website, player);

    // Opened on a given family: jump straight onto it.
    if (openFamily is { } fid) libraryView.Open(fid);

    // Draws the tab strip and the current tab.
    render = () =>
    {
      // The AI badge follows the account: asked once per state.
      // Signed out → "re-sign in" (no balance call); signed in → one.
      var signedIn = session.State is AccountState.Connected or AccountState.Offline;
      // Comparing against the nullable value means the first call and any change of state set the
      // badge once; later redraws in the same state leave the badge and its pending request alone.
      // Example: signed in at open shows checking and sends one request; signing out shows
      // SignedOut with no request; signing in again sends a new one.
      if (ai is not null && aiBadge is not null && aiAskedSignedIn != signedIn)
      {
        aiAskedSignedIn = signedIn;
        if (!signedIn)
          aiBadge.ShowBalance(null, AiFailure.SignedOut);
        else
        {
          aiBadge.ShowBalance(null, null);          // "กำลังเช็ค…" — not a 0 balance
          AskBalance(ai, aiBadge);
        }
      }

      // async void so render does not wait for the balance; the badge is filled when the answer
      // arrives, with the value and, for a failed answer, its failure.
      static async void AskBalance(IAiCredit credit, AiKit.AiBadge badge)
      {
        var bal = await credit.BalanceAsync(System.Threading.CancellationToken.None);
        badge.ShowBalance(bal.Value, bal.Ok ? null : bal.Failure);
      }

      // Once per tab per account state.
      void Refresh(Func<Task> refresh)
      {
        // Keyed by the current tab: the refresh is skipped when this tab was already asked for the
        // same signed-in state. Without the mark, a refresh that raises Changed would redraw and
        // start the same refresh again. Example: opening Courses while signed in fetches once,
        // switching away and back does not, and after a sign out the next visit fetches again.
        if (askedSignedIn.TryGetValue(tab, out var asked) && asked == signedIn) return;
        // The mark is set before the refresh starts, so a refresh that fails is not retried until
        // the signed-in state changes or a new window is built.
        askedSignedIn[tab] = signedIn;
        Run(refresh);
      }

      // Optional tabs appear only when their session exists; the order is account, families,
      // add-in families, purchases, courses, videos.
      var tabList = new List<(string text, Tab tab)> { ("บัญชี", Tab.Account), ("คลังแฟมิลี่", Tab.Families) };
      if (addinFamilies is not null) tabList.Add(("Addins Family", Tab.AddinFamilies));
      tabList.AddRange([("ไฟล์ที่ซื้อ", Tab.Bought), ("คอร์ส", Tab.Courses)]);
      if (videos is not null) tabList.Add(("คลังวิดีโอ", Tab.Videos));
      var news = releases?.Notice is not null;   // dot on the account tab
      // Each tuple carries the label, whether it is the current tab, a click that switches tab and
      // redraws, and whether to draw the dot; only the account tab can carry the dot.
      tabs.Content = Tabs(tabList
        .Select(t => (t.text,
                      tab == t.tab,
                      (Action)(() => { tab = t.tab; render(); }),
                      news && t.tab == Tab.Account))
        .ToArray());

      // Every tab with a view returns after showing it; Tab.Account, and an optional tab whose
      // session is missing, leave the switch and fall through to the account page below.
      switch (tab)
      {
        case Tab.Families:
          // The view is placed first, then its session is refreshed at most once for this state,
          // then Update redraws the view from the session with the glass window passed along; the
          // other tabs below follow the same order.
          content.Content = libraryView.Root;
          Refresh(() => library.RefreshAsync());
          libraryView.Update(glass);
          return;
        case Tab.AddinFamilies:
          if (addinFamilies is not null && addinView is not null)
          {
            content.Content = addinView.Root;
            Refresh(() => addinFamilies.RefreshAsync());
            addinView.Update(glass);
            return;
          }
          break;
        case Tab.Bought:
          content.Content = purchasesView.Root;
          Refresh(() => purchases.RefreshAsync());
          purchasesView.Update(glass);
          return;
        case Tab.Courses:
          content.Content = coursesView.Root;
          Refresh(() => courses.RefreshAsync());
          coursesView.Update(glass);
          return;
        case Tab.Videos:
          if (videos is not null && videosView is not null)
          {
            content.Content = videosView.Root;
            Refresh(() => videos.LoadStartAsync());
            videosView.Update(glass);
            return;
          }
          break;
      }

      content.Content = accountPage;
      // A pending uninstall replaces the account page and clears the footer, so no sign-out or
      // remove button is offered until the removal is cancelled.
      if (uninstall is { Pending: true })
      {
        page.Content = UninstallPending(uninstallWhy, cancel: () =>
        {
          // Cancel returns the reason it was refused, or null; the reason is kept so the redrawn
          // pending page shows it in a banner.
          uninstallWhy = uninstall.Cancel();
          render();
        });
        glass.SetFooter(null);
        return;
      }
      // Connected and offline accounts get the account page, with the licence box above it when a
      // licence session exists; every other state gets the signed-out page, whose wording depends
      // on whether the licence requires sign-in.
      page.Content = session.State switch
      {
        AccountState.Connected or AccountState.Offline => Account(session, openInBrowser, releases, updates,
          licenseBox: license is null ? null : LicenseBox(license, lockedCommand, session, openInBrowser, takeover,
                          openSignIn: () =>
                          {
                            // A successful sign in changes the device list: fetch it.
                            if (SignInDialog.Show(new System.Windows.Interop.WindowInteropHelper(glass.Window).Handle, session.Website, session.SignInWithPasswordAsync, openInBrowser)) Run(() => session.RefreshDevicesAsync());
                          },
                          now: now ?? DateTimeOffset.UtcNow),
                        window: glass.Window),
        _ => SignedOut(session, openInBrowser, () =>
        {
          // The sign-in dialog is owned by this window's handle; only when it reports success is
          // the device list fetched again.
          if (SignInDialog.Show(new System.Windows.Interop.WindowInteropHelper(glass.Window).Handle, session.Website, session.SignInWithPasswordAsync, openInBrowser)) Run(() => session.RefreshDevicesAsync());
        }, license?.RequireSignIn ?? false)
      };

      var footer = new List<Button>();
      // The remove button exists only with an uninstaller, and like the rest of the footer it is
      // built anew on every redraw.
      var remove = uninstall is null ? null : UninstallDialog.DangerButton("ถอนการติดตั้ง");
      if (remove is not null)
      {
        remove.Click += (_, _) =>
        {
          // Clears any earlier refusal so the pending page starts without a stale banner; only
          // when the dialog returns true does the window redraw into the pending page.
          uninstallWhy = null;
          if (UninstallDialog.Show(new System.Windows.Interop.WindowInteropHelper(glass.Window).Handle, uninstall!))
            render();   // Pending → the locked view
        };
      }
      if (session.State is AccountState.Connected or AccountState.Offline)
      {
        var signOut = GlassWindow.SecondaryButton("ออกจากระบบ", false);
        // Sign out is not awaited; an exception it throws is shown by Run.
        signOut.Click += (_, _) => Run(() => session.SignOutAsync());
        // Release note + LORRIVAN defaults share the footer's left slot —
        // either, none, or both in one horizontal row.
        UIElement? releaseNote = releases is null ? null : ReleaseNote(releases, updates, glass.Window, session.Website, openInBrowser);
        if (lorrivan is not null)
        {
          var lorrivanBtn = GlassWindow.SecondaryButton("⤓ บันทึกเป็นค่าเริ่มต้น LORRIVAN", false);
          lorrivanBtn.ToolTip = "เก็บคลังในเครื่องนี้ (Assembly Code · รายการประกอบ · WBS · Cost · ยี่ห้อ) เป็นค่าเริ่มต้นของ add-in รุ่นถัดไป";
          lorrivanBtn.Click += (_, _) => LorrivanDefaultsDialog.Show(glass.Window, lorrivan);
          var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
          left.Children.Add(lorrivanBtn);
          if (releaseNote is not null)
          {
            // Only a FrameworkElement has a margin; the 12-pixel left gap separates the release
            // note from the defaults button in the shared row.
            if (releaseNote is FrameworkElement fe) fe.Margin = new Thickness(12, 0, 0, 0);
            left.Children.Add(releaseNote);
          }
          releaseNote = left;
        }
        // The remove button sits before sign out when both exist.
        glass.SetFooter(releaseNote, remove is null ? [signOut] : [remove, signOut]);
      }
      else
      {
        // Signed out, the left slot stays empty and only the remove button, if there is one,
        // shows.
        glass.SetFooter(null, remove is null ? [] : [remove]);
      }
    };

    // Every session this window shows redraws it, on the UI thread.
    Action changed = () =>
    {
      // WPF elements may only be touched on the thread that owns them, so a Changed raised on
      // another thread is queued with BeginInvoke, while one raised on the window's thread draws
      // at once.
      if (glass.Window.Dispatcher.CheckAccess()) render();
      else glass.Window.Dispatcher.BeginInvoke(render);
    };
    // The same delegate instance is added here and removed on close; removal needs that exact
    // instance, which is why it is held in a variable.
    session.Changed  += changed;
    library.Changed  += changed;
    purchases.Changed += changed;
    courses.Changed  += changed;
    if (addinFamilies is not null) addinFamilies.Changed += changed;
    if (videos is not null) videos.Changed += changed;
    if (releases is not null) releases.Changed += changed;
    if (updates is not null) updates.Changed += changed;
    if (license is not null) license.Changed += changed;
    // Without these removals the sessions would keep a reference to the closed window through the
    // delegate and keep calling render for an element tree no one sees.
    glass.Window.Closed += (_, _) =>
    {
      session.Changed  -= changed;
      library.Changed  -= changed;
      purchases.Changed -= changed;
      courses.Changed  -= changed;
      if (addinFamilies is not null) addinFamilies.Changed -= changed;
      if (videos is not null) videos.Changed -= changed;
      if (releases is not null) releases.Changed -= changed;
      if (updates is not null) updates.Changed -= changed;
      if (license is not null) license.Changed -= changed;
    };

    // A sign in after being signed out asks for releases again, then redraws
    // on the UI thread.
    var wasSignedIn = session.State is AccountState.Connected or AccountState.Offline;
    // wasSignedIn holds the previous state, so only a change from signed out to signed in counts.
    // Example: signed out to connected re-checks releases; connected to offline, or a second
    // Changed while connected, does nothing.
    Action recall = () =>
    {
      var signedIn = session.State is AccountState.Connected or AccountState.Offline;
      var recalled = !wasSignedIn && signedIn;
      wasSignedIn = signedIn;
      if (!recalled || releases is null) return;
      // The redraw is sent back to the window's thread with InvokeAsync, because recall can run on
      // whatever thread raised Changed.
      Run(async () => { await releases.CheckAsync(force: true); await glass.Window.Dispatcher.InvokeAsync(render); });
    };
    session.Changed += recall;
    glass.Window.Closed += (_, _) => session.Changed -= recall;

    // The first draw happens after every handler is attached, so the returned window is complete
    // before Show displays it.
    render();
    return glass.Window;
  }

  /// <summary>Tab strip: the selected tab is accent text with a 2px underline,
  /// the others are muted and clickable. A hairline runs under the whole row.</summary>
  static UIElement Tabs(params (string text, bool selected, Action click, bool news)[] tabs)
  {
    // Each tab is a label in a border whose only edge is a 2-pixel bottom line, coloured for the
    // selected tab and transparent otherwise, so all tabs keep the same height.
    var strip = new StackPanel { Orientation = Orientation.Horizontal };
    foreach (var (text, selected, click, news) in tabs)
    {
      var label = new StackPanel { Orientation = Orientation.Horizontal };
      label.Children.Add(new TextBlock
      {
        Text = text,
        FontWeight = selected ? FontWeights.Medium : FontWeights.Normal,
        Foreground = selected ? Arctic.Brush("Accent") : Arctic.Brush("Muted")
      });
      // The newest-release dot beside the label
      if (news)
        label.Children.Add(new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = Arctic.Brush("Danger"), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top, ToolTip = "มีรุ่นใหม่" });
      // The transparent background makes the whole padded area clickable, not just the text. The
      // bottom margin of -1 pulls the tab over the 1-pixel hairline of the outer border so the
      // selected underline covers it; the right margin of 22 spaces the tabs apart.
      var tab = new Border
      {
        BorderBrush = selected ? Arctic.Brush("Accent") : Brushes.Transparent,
        BorderThickness = new Thickness(0, 0, 0, 2),
        Background = Brushes.Transparent,
        Padding = new Thickness(4, 4, 4, 8),
        Margin = new Thickness(0, 0, 22, -1),
        Child = label,
        Cursor = selected ? null : Cursors.Hand
      };
      // The selected tab gets no handler and no hand cursor, so clicking it does not redraw.
      if (!selected)
        tab.MouseLeftButtonUp += (_, _) => click();
      strip.Children.Add(tab);
    }

    return new Border
    {
      BorderBrush = Arctic.Brush("Hairline"),
      BorderThickness = new Thickness(0, 0, 0, 1),
      Margin = new Thickness(0, 0, 0, 16),
      Child = strip
    };
  }

  /// <summary>
  /// Builds the centred signed-out page: an optional warning banner with the session's message, the
  /// site icon and host, the sign-in wording, the sign-in button and a register link. openSignIn is
  /// the caller's sign-in flow; requireSignIn only changes the wording.
  /// </summary>
  static UIElement SignedOut(AccountSession session, Action<Uri> openInBrowser, Action openSignIn, bool requireSignIn = false)
  {
    var panel = Centered();

    if (session.Message is not null)
    {
      panel.Children.Add(Banner(session.Message, warning: true));
      panel.Children.Add(Theme.Parts.Gap(18));
    }

    panel.Children.Add(Icons.Shape("M11 3a8 8 0 1 0 0.01 0z M3 11h16 M11 3c-3 3.6-3 12.4 0 16 M11 3c3 3.6 3 12.4 0 16 M14 17l4.5-2.2 4.5 2.2v4.6L18.5 24 14 21.6z M14 17l4.5 2.2 4.5-2.2 M18.5 19.2V24", 44, Arctic.Brush("Accent"), 1.4));
    panel.Children.Add(Theme.Parts.Gap(12));
    panel.Children.Add(Heading($"เชื่อมกับ {session.Website.Host}"));
    panel.Children.Add(Theme.Parts.Gap(6));
    panel.Children.Add(Paragraph(SignInWording.AccountTab(requireSignIn)));
    panel.Children.Add(Theme.Parts.Gap(18));

    var signIn = GlassWindow.PrimaryButton("เข้าสู่ระบบ");
    signIn.HorizontalAlignment = HorizontalAlignment.Center;
    signIn.Click += (_, _) => openSignIn();
    panel.Children.Add(signIn);
    panel.Children.Add(Theme.Parts.Gap(12));
    // The register page is resolved relative to the session's site address, so it follows
    // whichever site the session points at.
    panel.Children.Add(Link("ยังไม่มีบัญชี? สมัครที่เว็บไซต์", () => openInBrowser(new Uri(session.Website, "register"))));

    return panel;
  }

  /// <summary>What the window becomes once a removal has been decided:
  /// close Revit to finish, or cancel the removal.</summary>
  static UIElement UninstallPending(string? why, System.Action cancel)
  {
    // why is the refusal from the last cancel attempt, shown as a warning banner only when it is
    // not null; the cancel link runs the caller's callback, which redraws the window.
    var panel = Centered();
    panel.Children.Add(Icons.Shape("M12 3v8 M6.3 7.3a8 8 0 1 0 11.4 0", 40, Arctic.Brush("Warning"), 1.6));
    panel.Children.Add(Theme.Parts.Gap(12));

    panel.Children.Add(Heading("ปิด Revit เพื่อถอนให้เสร็จ"));
    panel.Children.Add(Theme.Parts.Gap(6));
    panel.Children.Add(Paragraph("ออกจากระบบแล้ว · Revit ครั้งหน้าจะไม่โหลด OBTALIX\nใช้ Revit ต่อได้ตามปกติจนกว่าจะปิด"));

    if (why is not null)
    {
      panel.Children.Add(Theme.Parts.Gap(12));
      panel.Children.Add(Banner(why, warning: true));
    }

    panel.Children.Add(Theme.Parts.Gap(14));
    panel.Children.Add(Link("ยกเลิกการถอน", cancel));

    return panel;
  }

  /// <summary>One licence box: tier/state pill + status copy + the
  /// ONE action this device's state wants.</summary>
  static Border LicenseBox(LicenseSession license, string? lockedCommand,
                           AccountSession session, Action<Uri> openInBrowser,
                           Action? takeover, Action openSignIn, DateTimeOffset now)
  {
    // LicenseCard turns the licence check, the stored ticket, the time and the locked command into
    // the pill text, the status line, the optional locked-command line, the warning flag and the
    // single action; this method only lays them out.
    var card = LicenseCard.Build(license.Check(), license.Ticket, now, lockedCommand);

    var head = new DockPanel();
    // The pill is docked right before the title is added, so the title fills the remaining width.
    var pill = Pill(card.Pill, card.Warning ? "Warning" : "Success");
    DockPanel.SetDock(pill, Dock.Right);
    head.Children.Add(pill);
    head.Children.Add(new TextBlock { Text = "สิทธิ์ OBTALIX Revit", FontSize = 15, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });

    var body = new StackPanel { Margin = new Thickness(10) };
    body.Children.Add(head);
    if (card.LockedLine is { } locked)
      body.Children.Add(new TextBlock { Text = locked, FontWeight = FontWeights.Medium, Foreground = Arctic.Brush("Warning"), Margin = new Thickness(0, 10, 0, 0) });
    // The top margin shrinks to 2 when a locked-command line sits above, keeping the two lines
    // together; otherwise it is 10 below the header.
    body.Children.Add(new TextBlock { Text = card.Line, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, card.LockedLine is null ? 10 : 2, 0, 0) });

    // Any other action, or a takeover nobody can perform, shows no button.
    var action = card.Action switch
    {
      LicenseAction.Buy  => GlassWindow.PrimaryButton("ซื้อหรือต่ออายุ"),
      LicenseAction.Retry => GlassWindow.PrimaryButton("ตรวจสิทธิ์อีกครั้ง"),
      LicenseAction.Takeover when takeover is not null => GlassWindow.PrimaryButton("ใช้ที่เครื่องนี้…"),
      LicenseAction.SignIn => GlassWindow.PrimaryButton("เข้าสู่ระบบ"),
      _                  => null
    };
    if (action is not null)
    {
      // Cleared so pressing Enter in the window does not press this button.
      action.IsDefault = false;
      action.HorizontalAlignment = HorizontalAlignment.Left;
      action.Margin = new Thickness(0, 12, 0, 0);
      action.Click += (_, _) =>
      {
        // The click switches on the card built at this redraw; a licence change redraws the window
        // and builds a new box rather than changing this one.
        switch (card.Action)
        {
          case LicenseAction.Buy:
            openInBrowser(new Uri(session.Website, PricingPage));
            break;
          case LicenseAction.Retry:
            Run(() => license.RefreshAsync());
            break;
          case LicenseAction.Takeover:
            takeover?.Invoke();   // the machine list only the Add-in knows
            break;
          case LicenseAction.SignIn:
            openSignIn();
            break;
        }
      };
      body.Children.Add(action);
    }

    // Warning cards swap the card's normal fill and border for the warning colours.
    var card2 = Theme.Parts.Card(body);
    if (card.Warning)
    {
      card2.Background = Arctic.Brush("WarningSoft");
      card2.BorderBrush = Arctic.Brush("Warning");
    }
    return card2;
  }

  /// <summary>The account page: identity, facts (including the installed release),
  /// the optional licence box above it, linked machines and a link to the site.</summary>
  static UIElement Account(AccountSession session, Action<Uri> openInBrowser,
                           ReleasesSession? releases, UpdateSession? updates,
                           UIElement? licenseBox = null, Window? window = null)
  {
    // account is read once and every field below comes from it. Offline is the only state other
    // than connected that reaches this page.
    var account = session.Account;
    var offline = session.State == AccountState.Offline;

    var identity = new DockPanel();
    var avatar = new Border
    {
      Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
      Background = Arctic.Brush("SoftStrong"),
      Margin = new Thickness(0, 0, 14, 0),
      Child = new TextBlock
      {
        Text = Initial(account),
        FontSize = 18, FontWeight = FontWeights.Medium, Foreground = Arctic.Brush("Accent"),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
      }
    };
    DockPanel.SetDock(avatar, Dock.Left);
    identity.Children.Add(avatar);

    var status = Pill(offline ? "ออฟไลน์" : "เชื่อมแล้ว", offline ? "Warning" : "Success");
    DockPanel.SetDock(status, Dock.Right);
    identity.Children.Add(status);

    // Shows the name, or the e-mail when the name is empty, with the e-mail always added on the
    // line beneath.
    var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    who.Children.Add(new TextBlock
    {
      Text = account.Name.Length > 0 ? account.Name : account.Email,
      FontSize = 15, FontWeight = FontWeights.Medium
    });
    who.Children.Add(new TextBlock { Text = account.Email, FontSize = 12.5, Foreground = Arctic.Brush("Muted") });
    identity.Children.Add(who);

    var facts = new Grid { Margin = new Thickness(0, 16, 0, 0) };
    facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    void Fact(string label, string value)
    {
      // Fact appends one grid row: the current row count is the new row's index, with the label in
      // the auto-width column 0 and the value in column 1. Example: the third call sees two rows
      // and places its pair in row 2.
      var row = facts.RowDefinitions.Count;
      facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      var l = new TextBlock { Text = label, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 3, 18, 3) };
      var v = new TextBlock { Text = value, Margin = new Thickness(0, 3, 0, 3) };
      Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
      facts.Children.Add(l); facts.Children.Add(v);
    }
    Fact("คอร์สที่ลงทะเบียน", $"{account.Courses} คอร์ส");
    Fact("สินค้าที่มีสิทธิ์", $"{account.Products} รายการ");
    // Offline shows when the cached data was taken, connected shows when it was last checked; both
    // are converted to local time and formatted with the th-TH culture, whose default calendar is
    // the Thai Buddhist one, so the year differs from the Gregorian one.
    Fact(offline ? "ข้อมูลเมื่อ" : "ตรวจล่าสุด",
         account.CheckedAt.ToLocalTime().ToString("d MMM yyyy HH:mm", new CultureInfo("th-TH")));
    if (releases is not null)
    {
      // The installed release: what it replaced after an update, the newer
      // release on offer, or that it is the newest.
      string line;
      // An update that has taken effect wins; otherwise a pending notice names the newer version,
      // and with neither the current version is shown, marked newest only when the session says
      // so. Example: current X with a notice for Y and no update shows X followed by the
      // new-release text and Y.
      if (updates?.UpdatedFrom is { } was) line = $"{releases.Current}  ✓ อัปเดตแล้ว (จาก {was})";
      else line = releases.Notice is not { } n ? $"{releases.Current}{(releases.IsNewest ? "  ✓ ล่าสุด" : string.Empty)}"
        : $"{releases.Current}  · มีรุ่นใหม่ {n.Version}";
      // The empty label leaves column 0 blank, so the release line sits in the value column under
      // the other facts.
      Fact("", line);
    }

    var body = new StackPanel { Margin = new Thickness(10) };
    body.Children.Add(identity);
    body.Children.Add(facts);
    var column = new StackPanel();
    // The licence box sits above the account card, separated by a 12-pixel gap.
    if (licenseBox is not null) { column.Children.Add(licenseBox); column.Children.Add(Theme.Parts.Gap(12)); }
    column.Children.Add(Theme.Parts.Card(body));

    if (session.Message is not null)
    {
      column.Children.Add(Theme.Parts.Gap(14));
      // The message banner uses the warning colours only while offline; when connected it uses the
      // soft fill.
      column.Children.Add(Banner(session.Message, offline));
    }

    column.Children.Add(Theme.Parts.Gap(16));

    // Only offline accounts get a retry button, which refreshes the account through Run.
    if (offline)
    {
      var retry = GlassWindow.SecondaryButton("ลองอีกครั้ง", false);
      retry.HorizontalAlignment = HorizontalAlignment.Left;
      retry.Click += (_, _) => Run(() => session.RefreshAsync());
      column.Children.Add(retry);
      column.Children.Add(Theme.Parts.Gap(12));
    }

    // Devices the site says are using this account, revocable from here.
    if (session.Devices is { } devices)
    {
      // When Devices is null the machines card is left out and only the link to the website
      // follows.
      column.Children.Add(Machines(session, devices, window));
      column.Children.Add(Theme.Parts.Gap(10));
    }

    column.Children.Add(Link("เครื่องที่เชื่อมกับบัญชีนี้ — ดูหรือยกเลิกบนเว็บ",
      () => openInBrowser(new Uri(session.Website, "my-addins")), left: true));

    return column;
  }

  /// <summary>"เครื่องที่ติดตั้ง — N / max" plus one row per machine.
  /// Revoking another machine asks once before it goes to the site.</summary>
  static UIElement Machines(AccountSession session, LinkedDevices devices, Window? window)
  {
    var column = new StackPanel { Margin = new Thickness(10) };

    var head = new DockPanel();
    // The seat count on the right is devices installed over the maximum allowed. Example: 2
    // installed of 3 allowed shows 2 / 3.
    var seats = new TextBlock
    {
      Text = $"{devices.Installed} / {devices.MaxDevices}",
      FontSize = 15, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center
    };
    DockPanel.SetDock(seats, Dock.Right);
    head.Children.Add(seats);
    head.Children.Add(new TextBlock { Text = "เครื่องที่ติดตั้ง", FontSize = 15, FontWeight = FontWeights.Medium });
    column.Children.Add(head);
    column.Children.Add(new TextBlock
    {
      Text = $"ติดตั้งได้ {devices.MaxDevices} เครื่อง · ใช้พร้อมกันได้ {devices.Concurrent} เครื่อง",
      FontSize = 12.5, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 2, 0, 6)
    });

    // One culture instance is shared by every row's last-used date.
    var culture = new CultureInfo("th-TH");
    foreach (var device in devices.Devices)
    {
      var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
      // Revoke first so it docks to the right; this machine shows no button at all.
      if (!device.IsThis)
      {
        var revoke = GlassWindow.SecondaryButton("เพิกถอน", false);
        // Cleared so Escape in the window does not revoke a machine.
        revoke.IsCancel = false;
        revoke.Padding = new Thickness(14, 0, 14, 0);
        revoke.MinHeight = 32;
        revoke.VerticalAlignment = VerticalAlignment.Center;
        revoke.Click += (_, _) =>
        {
          // The question box is owned by the window when one was passed, and otherwise gets a zero
          // handle.
          var owner = window is null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(window).Handle;
          if (!MessageWindow.Ask(owner, "เครื่องที่ติดตั้ง", $"เพิกถอน {device.Name}?",
                "เครื่องนั้นจะออกจากระบบทันทีที่ต่อเน็ต · ติดตั้งเครื่องใหม่แทนได้",
                "เพิกถอน", "ยกเลิก")) return;
          // RevokeDeviceAsync returns a reason when the revoke failed, shown in a failure box with
          // the same owner; an exception it throws reaches Run's own message instead.
          Run(async () =>
          {
            if (await session.RevokeDeviceAsync(device.Id) is { } why)
              MessageWindow.Show(owner, MessageKind.Failed, "เครื่องที่ติดตั้ง", "เพิกถอนไม่สำเร็จ", why);
          });
        };
        DockPanel.SetDock(revoke, Dock.Right);
        row.Children.Add(revoke);
      }
      var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      var title = new StackPanel { Orientation = Orientation.Horizontal };
      title.Children.Add(new TextBlock { Text = device.Name, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
      // This machine gets its own pill; of the others only those whose status is exactly "active"
      // are tagged, and any other status gets no pill.
      if (device.IsThis) title.Children.Add(Tag(Pill("เครื่องนี้", "Success")));
      else if (device.Status == "active") title.Children.Add(Tag(Pill("ใช้งานอยู่", "Warning")));
      text.Children.Add(title);
      // A missing Revit or add-in version shows a question mark, and the last-used date is
      // appended only when the device has one.
      text.Children.Add(new TextBlock
      {
        Text = $"Revit {device.RevitVersion ?? "?"} · OBTALIX {device.AddinVersion ?? "?"}"
          + $"{(device.LastSeen is { } last ? $" · ใช้ล่าสุด {last.ToLocalTime().ToString("d MMM yyyy HH:mm", culture)}" : string.Empty)}",
        FontSize = 12.5, Foreground = Arctic.Brush("Muted")
      });
      row.Children.Add(text);
      column.Children.Add(row);
    }

    return Theme.Parts.Card(column);
  }

  /// <summary>
  /// Sets the left margin that separates the pill from the device name and returns the same pill,
  /// so the call can wrap Pill inline.
  /// </summary>
  static Border Tag(Border pill)
  {
    pill.Margin = new Thickness(8, 0, 0, 0);
    return pill;
  }

  /// <summary>The quiet OBTALIX Revit release link in the footer corner, never a
  /// modal. It follows the installer's state, or offers the newer release;
  /// a click opens the release window.</summary>
  static UIElement? ReleaseNote(ReleasesSession releases, UpdateSession? updates, Window window, Uri website, Action<Uri> openInBrowser)
  {
    // Without an update session the state counts as None. Installer states take precedence over
    // the release notice: downloading or verifying, ready, and failed or needs-zip each get their
    // own text and colour, and only in the other states does a pending notice give the new-release
    // text.
    var state = updates?.Step ?? UpdateStep.None;
    var (text, accent) = state switch
    {
      UpdateStep.Downloading or UpdateStep.Verifying => ("กำลังติดตั้ง " + updates!.Version + "…", "Accent"),
      UpdateStep.Ready        => (updates!.Version + " พร้อมใช้เมื่อเปิด Revit ครั้งถัดไป", "Success"),
      UpdateStep.Failed or UpdateStep.NeedsZip => ("ติดตั้งรุ่นใหม่ไม่สำเร็จ — ดูรายละเอียด", "Danger"),
      _ => releases.Notice is { } n ? (text: "มีรุ่นใหม่ " + n.Version, accent: "Danger") : (null!, "Muted"),
    };
    // With no installer state to report and no notice, the footer gets no note at all; the null
    // text only marks that case.
    if (text is null) return null;
    var link = new Hyperlink(new Run("● " + text))
    {
      Foreground = Arctic.Brush(accent),
      TextDecorations = null,
      FontWeight = FontWeights.Medium
    };
    link.Click += (_, _) => ShowRelease(releases, updates, window, website, openInBrowser);
    return new TextBlock(link) { FontSize = 13, Cursor = Cursors.Hand, ToolTip = "ดูรายละเอียดและติดตั้ง" };
  }

  static void ShowRelease(ReleasesSession releases, UpdateSession? updates, Window owner, Uri website, Action<Uri> openInBrowser)
  {
    // ShowDialog blocks until the release window closes; the owner handle is taken from the online
    // window so the release window sits over it.
    BuildRelease(releases, updates, new System.Windows.Interop.WindowInteropHelper(owner).Handle, website, openInBrowser).Window.ShowDialog();
  }

  /// <summary>Where a release link goes: the release's own page when it is an
  /// http(s) URL on the site's own host, otherwise the site's add-ins page.</summary>
  static Uri ReleasePage(ReleaseInfo? release, Uri website, string? fragment = null)
  {
    Uri page;
    // The page URL must parse as an absolute URI, use http or https and share the site's host,
    // compared without case; anything else uses the site's my-addins page. Example: a page on
    // another host, a relative page URL or a null release all give my-addins.
    bool own = Uri.TryCreate(release?.PageUrl, UriKind.Absolute, out var u)
        && u.Scheme is "http" or "https"
        && string.Equals(u.Host, website.Host, StringComparison.OrdinalIgnoreCase);
    page = own ? u! : new Uri(website, "my-addins");
    if (fragment is null) return page;
    // UriBuilder replaces any fragment the page already had with the given one.
    var b = new UriBuilder(page) { Fragment = fragment };
    return b.Uri;
  }

  static void StartInstall(ReleaseInfo release, UpdateSession? updates, Uri website, Action<Uri> openInBrowser)
  {
    // Without an installer that can take it, the release page offers the download.
    if (updates is null || updates.CannotInstall(release) is not null) { openInBrowser(ReleasePage(release, website)); return; }
    // The size in bytes is shown in megabytes of 1,048,576 bytes with one decimal, and a size of
    // zero or less shows a generic word instead. Example: 15,728,640 bytes shows 15.0 MB.
    var size = release.Size > 0 ? $"{release.Size / 1048576.0:0.0} MB" : "ไฟล์";
    // Nothing is installed until the user agrees; the install is then not awaited, and an
    // exception it throws is shown by Run.
    if (MessageWindow.Ask(IntPtr.Zero, "OBTALIX ออนไลน์", "ติดตั้ง OBTALIX Revit " + release.Version + "?",
        $"• ดาวน์โหลด {size} ตอนนี้ — ใช้ Revit ต่อได้ระหว่างนี้\n"
      + "• ตรวจลายเซ็นของไฟล์ก่อนติดตั้ง ไฟล์ที่ไม่ใช่ของ OBTALIX จะไม่ถูกติดตั้ง\n"
      + $"• ใช้รุ่น {release.Version} เมื่อเปิด Revit ครั้งถัดไป\n"
      + "• ถ้ารุ่นใหม่มีปัญหา add-in กลับเป็นรุ่นเดิมให้เอง",
        "ติดตั้ง", "ไว้ทีหลัง"))
      Run(() => updates.InstallAsync(release));
  }

  /// <summary>The "OBTALIX Revit รุ่นใหม่" card: install progress, a failure with
  /// its way out, or the newer release with its notes. Null when there is nothing to show.</summary>
  static Border? NewVersion(ReleasesSession releases, UpdateSession? updates, Uri website, Action<Uri> openInBrowser, bool allNotes = false)
  {
    // Three branches by installer state: an install in progress or ready; a failure, a need for
    // the zip, or a message left while idle; otherwise the pending release notice. fill is set by
    // whichever branch runs and colours the card, and with none of the three the method returns
    // null.
    var release = releases.Notice;
    var state = updates?.Step ?? UpdateStep.None;

    var column = new StackPanel();
    string fill;

    if (state is UpdateStep.Downloading or UpdateStep.Verifying or UpdateStep.Ready)
    {
      var ready = state == UpdateStep.Ready;
      fill = ready ? "SuccessSoft" : "Soft";
      column.Children.Add(new TextBlock
      {
        Text = ready ? "พร้อมแล้ว" : "ติดตั้ง OBTALIX Revit " + updates!.Version,
        FontSize = 14.5, FontWeight = FontWeights.Medium,
        Foreground = Arctic.Brush(ready ? "Success" : "Text")
      });
      // Progress is a fraction, shown as a whole percentage only while downloading. Example: 0.456
      // shows 46%.
      var pct = state == UpdateStep.Downloading ? $" {updates!.Progress * 100:0}%" : string.Empty;
      var size = release?.Size > 0 ? $" {release.Size / 1048576.0:0.0} MB" : string.Empty;
      // Step states are 0 done, 1 current and 2 waiting. Downloading gives 1, 2, 2; verifying
      // gives 0, 1, 2; ready gives 0, 0, 1.
      column.Children.Add(Step(state == UpdateStep.Downloading ? 1 : 0, "1", $"ดาวน์โหลด{size}{pct}"));
      column.Children.Add(Step(state == UpdateStep.Verifying ? 1 : (state == UpdateStep.Downloading ? 2 : 0),
                               "2", ready ? "ลายเซ็นถูกต้อง (CALVIBEX)" : "ตรวจลายเซ็น"));
      column.Children.Add(Step(ready ? 1 : 2, "3", $"ใช้รุ่น {updates!.Version} เมื่อเปิด Revit ครั้งถัดไป"));
      var doing = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
      if (ready)
      {
        // The queued release can be dropped; Revit then keeps the current one.
        var cancelQueued = Link("ไม่ติดตั้งแล้ว", updates!.CancelPending, left: true);
        cancelQueued.ToolTip = "เอารุ่นที่รอไว้ออก — Revit เปิดรุ่นเดิมต่อไป";
        doing.Children.Add(cancelQueued);
      }
      else
        doing.Children.Add(Link("ยกเลิก", updates!.Cancel, left: true));
      column.Children.Add(doing);
    }
    else if (state is UpdateStep.Failed or UpdateStep.NeedsZip || (state == UpdateStep.None && updates?.Message is not null))
    {
      // updates is not null here: a missing session counts as None with no message, so it cannot
      // enter this branch.
      var message = updates!.Message;
      fill = state == UpdateStep.Failed ? "DangerSoft" : "WarningSoft";
      var zip = state == UpdateStep.NeedsZip;   // refused releases are offered as a download instead
      column.Children.Add(new TextBlock
      {
        Text = message, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Medium,
        Foreground = Arctic.Brush(state == UpdateStep.Failed ? "Danger" : "Warning")
      });
      var doing = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
      // A button shows only for the zip case or when a release is known; in the zip case it opens
      // the release page, otherwise it installs the same release again.
      if (zip || release is not null)
      {
        var redo = GlassWindow.PrimaryButton(zip ? "ดาวน์โหลด zip" : "ลองอีกครั้ง");
        redo.Click += (_, _) => { if (zip || release is null) openInBrowser(ReleasePage(release, website)); else Run(() => updates.InstallAsync(release)); };
        doing.Children.Add(redo);
      }
      column.Children.Add(doing);
    }
    else if (release is not null)
    {
      fill = "Soft";
      // how is the reason this release cannot be installed here, or null when it can; it picks the
      // install or download label and is shown under the notes.
      var how = updates?.CannotInstall(release);
      var head = new DockPanel();
      var act = GlassWindow.PrimaryButton(how is null ? "ติดตั้งรุ่นใหม่" : "ดาวน์โหลดรุ่นใหม่");
      act.VerticalAlignment = VerticalAlignment.Center;
      act.Click += (_, _) => StartInstall(release, updates, website, openInBrowser);
      DockPanel.SetDock(act, Dock.Right);
      // In the release window the footer carries the action, so with allNotes the card leaves its
      // own button out.
      if (!allNotes)
        head.Children.Add(act);
      var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
      heading.Children.Add(new TextBlock { Text = "มี OBTALIX Revit รุ่นใหม่ " + release.Version, FontSize = 14.5, FontWeight = FontWeights.Medium });
      var meta = release.ReleasedAt is { } d ? " · ออกเมื่อ " + d.ToLocalTime().ToString("d MMM yyyy", new CultureInfo("th-TH")) : string.Empty;
      heading.Children.Add(new TextBlock { Text = $"ของคุณ {releases.Current}{meta}", FontSize = 12, Foreground = Arctic.Brush("Muted") });
      head.Children.Add(heading);
      column.Children.Add(head);
      // The footer card shows the first three notes and the release window shows all of them.
      // Leading bullet marks, dashes and spaces are trimmed so each note gets exactly one bullet.
      IEnumerable<string> bullets = allNotes ? release.Notes : release.Notes.Take(3);
      foreach (var n in bullets)
        column.Children.Add(new TextBlock
        {
          Text = "•  " + n.TrimStart('•', '·', '-', ' '), FontSize = 12.5,
          TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0)
        });
      if (how is not null && updates is not null)
        column.Children.Add(new TextBlock
        {
          Text = how, FontSize = 11.5, Foreground = Arctic.Brush("Muted"),
          TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        });
      // The full change list on the site, and hiding this release.
      var foot = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
      foot.Children.Add(Link("ดูสิ่งที่เปลี่ยนทั้งหมด", () => openInBrowser(ReleasePage(release, website, "releases")), left: true));
      foot.Children.Add(new TextBlock { Text = "  ·  ", Foreground = Arctic.Brush("Muted") });
      var later = Link("ซ่อนรุ่นนี้", releases.Dismiss, left: true);
      later.ToolTip = "ไม่เตือนรุ่นนี้อีก — จะเตือนเมื่อมีรุ่นที่ใหม่กว่านี้";
      foot.Children.Add(later);
      column.Children.Add(foot);
    }
    else return null;

    return new Border
    {
      Background = Arctic.Brush(fill), BorderBrush = Arctic.Brush("Hairline"),
      BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
      Padding = new Thickness(16, 14, 16, 14), Child = column
    };
  }

  /// <summary>The release window: the card with every note, and a footer
  /// that follows the installer's state.</summary>
  internal static GlassWindow BuildRelease(ReleasesSession releases, UpdateSession? updates, IntPtr owner, Uri website, Action<Uri> openInBrowser)
  {
    var glass = new GlassWindow("OBTALIX Revit รุ่นใหม่", "รุ่นของคุณ " + releases.Current,
                                "M11 3a8 8 0 1 0 0.01 0z M3 11h16 M11 3c-3 3.6-3 12.4 0 16 M11 3c3 3.6 3 12.4 0 16 M14 17l4.5-2.2 4.5 2.2v4.6L18.5 24 14 21.6z M14 17l4.5 2.2 4.5-2.2 M18.5 19.2V24",
                                540, 520, owner);
    glass.Window.ResizeMode = ResizeMode.NoResize;
    var content = new ContentControl { VerticalAlignment = VerticalAlignment.Top };
    glass.Body = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    // Always queued with BeginInvoke, which works from any thread; refresh rebuilds the card and
    // the footer from the sessions each time either one changes.
    Action changed = () => glass.Window.Dispatcher.BeginInvoke(new Action(refresh));
    releases.Changed += changed;
    if (updates is not null) updates.Changed += changed;
    // The handlers come off on close so the sessions stop calling refresh for a closed window.
    glass.Window.Closed += (_, _) => { releases.Changed -= changed; if (updates is not null) updates.Changed -= changed; };
    // refresh is a local function, so it can be called here before its declaration below.
    refresh();
    return glass;

    void refresh()
    {
      var release = releases.Notice;
      // When NewVersion has nothing to show, a note says the current version is already the
      // newest.
      content.Content = (UIElement?)NewVersion(releases, updates, website, openInBrowser, allNotes: true) ?? GlassWindow.Note("รุ่นของคุณเป็นรุ่นล่าสุดแล้ว");
      var state = updates?.Step ?? UpdateStep.None;
      // Ready leaves a single acknowledge button that closes the window.
      if (state == UpdateStep.Ready)
      {
        var ok = GlassWindow.PrimaryButton("รับทราบ");
        ok.Click += (_, _) => glass.Window.Close();
        glass.SetFooter(GlassWindow.Note("ใช้รุ่น " + updates!.Version + " เมื่อเปิด Revit ครั้งถัดไป"), ok);
        return;
      }
      // Idle with no message and a release on offer: the install or download button lives in the
      // footer, matching the card that leaves it out with allNotes. Every other state leaves only
      // the note.
      if (state == UpdateStep.None && updates?.Message is null && release is not null)
      {
        // Without an installer that can take it, the button leads to the site's download.
        var blocked = updates is null || updates.CannotInstall(release) is not null;
        var primary = GlassWindow.PrimaryButton(blocked ? "ดาวน์โหลดรุ่นนี้" : "ติดตั้งรุ่นนี้");
        primary.Click += (_, _) => StartInstall(release, updates, website, openInBrowser);
        glass.SetFooter(GlassWindow.Note("ใช้ Revit ต่อได้ระหว่างติดตั้ง"), primary);
        return;
      }
      glass.SetFooter(GlassWindow.Note("ใช้ Revit ต่อได้ระหว่างติดตั้ง"));
    }
  }

  static UIElement Step(int state, string number, string text)
  {
    // one dot per step: DONE (✓) / NOW (accent) / WAITING (hairline)
    var dot = new Border
    {
      Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
      Background = Arctic.Brush(state switch { 1 => "Accent", 0 => "Success", _ => "Hairline" }),
      Margin = new Thickness(0, 0, 10, 0),
      Child = new TextBlock
      {
        Text = state == 0 ? "✓" : number, FontSize = 10.5,
        Foreground = Arctic.Brush(state == 2 ? "Muted" : "OnAccent"),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
      }
    };
    // The label is muted while waiting and set in medium weight only for the current step.
    var label = new TextBlock
    {
      Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
      Foreground = Arctic.Brush(state == 2 ? "Muted" : "Text"),
      FontWeight = state == 1 ? FontWeights.Medium : FontWeights.Normal
    };
    return new StackPanel
    {
      Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0),
      Children = { dot, label }
    };
  }

  static string Initial(OnlineAccount account)
  {
    // Takes the name, or the e-mail when the name is empty, trimmed of leading and trailing white
    // space.
    var bits = (account.Name.Length > 0 ? account.Name : account.Email).Trim();
    // StringInfo so a Thai account name does not cut a combining vowel in half.
    var first = System.Globalization.StringInfo.GetNextTextElement(bits);
    // An empty element shows a question mark; otherwise the first element is upper-cased, which
    // leaves letters without case, such as Thai, unchanged.
    return first.Length == 0 ? "?" : first.ToUpperInvariant();
  }

  static StackPanel Centered()
  {
    return new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
  }

  static TextBlock Heading(string text)
  {
    return new TextBlock { Text = text, FontSize = 17, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center };
  }

  static TextBlock Paragraph(string text)
  {
    return new TextBlock
    {
      Text = text,
      Foreground = Arctic.Brush("Muted"),
      TextAlignment = TextAlignment.Center,
      TextWrapping = TextWrapping.Wrap,
      HorizontalAlignment = HorizontalAlignment.Center,
      MaxWidth = 440
    };
  }

  static TextBlock Link(string text, System.Action click, bool left = false)
  {
    // Accent text without an underline.
    var link = new Hyperlink(new Run(text))
    {
      Foreground = Arctic.Brush("Accent"),
      TextDecorations = null
    };
    // The click is attached to the hyperlink, while the returned text block carries the size,
    // alignment and hand cursor.
    link.Click += (_, _) => click();
    return new TextBlock(link)
    {
      FontSize = 13,
      HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Center,
      Cursor = Cursors.Hand
    };
  }

  static Border Pill(string text, string tone)
  {
    // tone names a brush pair: its Soft variant fills the pill and the plain one colours the text.
    // Example: tone Success draws a SuccessSoft fill with Success text.
    return new Border
    {
      Background = Arctic.Brush(tone + "Soft"),
      CornerRadius = new CornerRadius(10),
      Padding = new Thickness(10, 2, 10, 3),
      VerticalAlignment = VerticalAlignment.Center,
      Child = new TextBlock { Text = "● " + text, FontSize = 12, Foreground = Arctic.Brush(tone) }
    };
  }

  static Border Banner(string text, bool warning)
  {
    // MaxWidth 500 makes a long message wrap instead of widening the page; warning picks the
    // warning colours, otherwise the soft fill with normal text.
    return new Border
    {
      Background = Arctic.Brush(warning ? "WarningSoft" : "Soft"),
      CornerRadius = new CornerRadius(8),
      Padding = new Thickness(12, 8, 12, 9),
      MaxWidth = 500,
      Child = new TextBlock
      {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Arctic.Brush(warning ? "Warning" : "Text")
      }
    };
  }

  internal static async void Run(Func<Task> work)
  {
    // async void so callers can fire and forget. Every exception the work throws, including after
    // its first await, is caught here and shown in a failure box with no owner window, instead of
    // escaping the async void method onto the caller's synchronization context, where nothing
    // could catch it.
    try { await work(); }
    catch (Exception ex)
    {
      MessageWindow.Show(IntPtr.Zero, MessageKind.Failed, "OBTALIX ออนไลน์", "ติดต่อเว็บไซต์ไม่สำเร็จ", ex.Message);
    }
  }
}
