/*
 * Ends a modal pick that Revit is holding by triggering its own Finish or Cancel from code. Each
 * request is queued on the calling thread's dispatcher and runs once the pick loop pumps messages.
 * The queued work first looks for a visible, enabled ribbon button whose text or automation name
 * matches, case-insensitively. It runs that button's command handler, or else invokes the matching
 * WPF element through its automation peer. If no ribbon button is found, it clicks a Win32 child
 * "Button" window with that exact text. For Cancel only, it finally posts an Escape key down and
 * up to the main window.
 */
namespace Obtalix.Revit.App.Commands;

using System.Runtime.InteropServices;
using Serilog;

/// <summary>
/// Ends a pick Revit is holding by pressing its own Finish or Cancel, as if the
/// user had.
/// </summary>
internal static class RevitPickKeys
{
    /// <summary>
    /// 27 is the Win32 Escape virtual-key code, and 0x0100 and 0x0101 are WM_KEYDOWN and WM_KEYUP.
    /// </summary>
    private static readonly nint Escape = 27;
    private const uint KeyDown = 0x0100;
    private const uint KeyUp = 0x0101;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EachWindow each, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, System.Text.StringBuilder text, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, System.Text.StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint window);

    private delegate bool EachWindow(nint window, nint data);

    /// <summary>
    /// Clicks the visible, enabled child button of Revit's window that carries
    /// this text.
    /// </summary>
    private static bool OptionsBar(nint revit, string name)
    {
        // The callback writes the match into this captured local and returns false, which stops
        // enumeration at the first hit. Window text and class are read into 64-character buffers,
        // so a longer caption is truncated and never equals the name.
        nint found = IntPtr.Zero;
        _ = EnumChildWindows(revit, (window, _) =>
        {
            var text = new System.Text.StringBuilder(64);
            var cls = new System.Text.StringBuilder(64);
            _ = GetWindowText(window, text, 64);
            _ = GetClassName(window, cls, 64);
            if (text.ToString() == name && cls.ToString() == "Button" && IsWindowVisible(window) && IsWindowEnabled(window))
            {
                found = window;
                return false;
            }

            return true;
        }, IntPtr.Zero);
        if (found == IntPtr.Zero)
        {
            return false;
        }

        // BM_CLICK.
        _ = PostMessage(found, 0x00F5, IntPtr.Zero, IntPtr.Zero);
        return true;
    }

    public static void Cancel(nint revit)
    {
        Later(() =>
        {
            // Press returns true only once it has run a handler or invoked an element. A ribbon
            // button that exists but offers neither still falls through to the options-bar search.
            if (Press("Cancel"))
            {
                return;
            }

            if (OptionsBar(revit, "Cancel"))
            {
                return;
            }

            // Last resort — only for a command whose bar never appears.
            _ = PostMessage(revit, KeyDown, Escape, IntPtr.Zero);
            _ = PostMessage(revit, KeyUp, Escape, IntPtr.Zero);
        });
    }

    public static void Finish(nint revit)
    {
        Later(() =>
        {
            // Finish has no key fallback: if neither search finds a button, the work ends quietly.
            if (Press("Finish")) return;

            _ = OptionsBar(revit, "Finish");
        });
    }

    /// <summary>Posted, not sent: the call holds the UI thread inside the modal pick.</summary>
    private static void Later(System.Action work)
    {
        // CurrentDispatcher belongs to whichever thread calls Later. Exceptions from the queued
        // work are logged here rather than thrown back through the dispatcher.
        _ = global::System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(() =>
        {
            try
            {
                work();
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Pick: could not press Revit's button");
            }
        });
    }

    private static bool Press(string name)
    {
        // Hidden tabs and panels, and panels without a source, are skipped. Items flattens nested
        // rows and list buttons, and the first visible, enabled match in tab order wins.
        var button = Autodesk.Windows.ComponentManager.Ribbon?.Tabs
            .Where(t => t.IsVisible)
            .SelectMany(t => t.Panels)
            .Where(p => p.IsVisible && p.Source != null)
            .SelectMany(p => Items(p.Source!.Items))
            .OfType<Autodesk.Windows.RibbonButton>()
            .FirstOrDefault(b => b.IsVisible && b.IsEnabled && (string.Equals(b.Text, name, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(b.AutomationName, name, System.StringComparison.OrdinalIgnoreCase)));
        if (button == null)
        {
            // Say what is actually there, or the next session starts blind.
            var near = Autodesk.Windows.ComponentManager.Ribbon?.Tabs
                .SelectMany(t => t.Panels
                    .Where(p => p.Source != null)
                    .SelectMany(p => Items(p.Source!.Items))
                    .Select(i => new { Tab = t, Item = i }))
                .Where(x => (x.Item.Text + x.Item.AutomationName + x.Item.Id)
                    .Contains(name, System.StringComparison.OrdinalIgnoreCase))
                .Select(x => $"{x.Tab.Id}/{x.Tab.IsVisible} {x.Item.GetType().Name} id={x.Item.Id} "
                    + $"text={x.Item.Text} vis={x.Item.IsVisible} en={x.Item.IsEnabled} "
                    + $"cmd={(x.Item as Autodesk.Windows.RibbonButton)?.CommandHandler != null}")
                .Take(12);
            Log.Information(
                "Pick: no {Name} on Revit's ribbon — near: {Near}",
                name,
                string.Join(" | ", near ?? Array.Empty<string>()));
            return false;
        }

        Log.Information("Pick: pressing Revit's {Name} ({Id})", name, button.Id);
        // A handler is executed directly with the button as its parameter, and no WPF element is
        // needed.
        if (button.CommandHandler != null)
        {
            button.CommandHandler.Execute(button);
            return true;
        }

        var visuals = Autodesk.Windows.ComponentManager.Ribbon;
        if (visuals != null)
        {
            // This looks for the rendered element whose DataContext is this exact button instance
            // and whose automation peer supports the Invoke pattern. The peer is created again
            // below to obtain the provider it calls.
            var target = Visuals(visuals).FirstOrDefault(v =>
                v is System.Windows.FrameworkElement fe
                && fe.DataContext == (object)button
                && System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(fe)?
                    .GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke) != null) as System.Windows.UIElement;
            if (target != null
                && System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(target)?
                    .GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke)
                    is System.Windows.Automation.Provider.IInvokeProvider inv)
            {
                inv.Invoke();
                return true;
            }
        }

        Log.Information("Pick: {Name} ({Id}) has nothing to press", name, button.Id);
        return false;
    }

    private static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> Visuals(
        System.Windows.DependencyObject root)
    {
        // Depth-first, pre-order: each child is yielded before its own descendants, and the whole
        // tree is walked lazily by recursion.
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var c in Visuals(child))
            {
                yield return c;
            }
        }
    }

    private static System.Collections.Generic.IEnumerable<Autodesk.Windows.RibbonItem> Items(
        System.Collections.Generic.IEnumerable<Autodesk.Windows.RibbonItem> items)
    {
        foreach (var item in items)
        {
            yield return item;
            // Only row panels and list buttons are descended into; any other container item is
            // yielded without its children.
            var child = item is Autodesk.Windows.RibbonRowPanel row ? row.Items
                : item is Autodesk.Windows.RibbonListButton list ? list.Items : null;
            if (child != null)
            {
                foreach (var nested in Items(child))
                {
                    yield return nested;
                }
            }
        }
    }
}
