using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Counter;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Kitchen Builder (ชุดครัว): the kitchen's shape, build and sizes, its cabinets as the layout
/// pours them, and the buttons that open, save and place it. Every change is poured again by
/// <see cref="KitchenLayout.Auto"/>, whose issues say whether it can be built.
/// </summary>
public sealed class KitchenBuilderWindow
{
    private readonly GlassWindow _glass;
    private readonly TextBox _name = Kit.Field("", 220);
    private readonly ComboBox _shape = Kit.Dropdown(Enum.GetValues<KitchenShape>(), null, 120);
    private readonly ComboBox _build = Kit.Dropdown(Enum.GetValues<CounterBuild>(), null, 120);
    private readonly CheckBox _flip = Kit.Check("กลับด้าน");
    private readonly CheckBox _base = Kit.Check("ตู้ล่าง"), _wall = Kit.Check("ตู้แขวน"), _top = Kit.Check("ท็อป");
    private readonly Dictionary<string, TextBox> _sizes = new();
    private readonly StackPanel _cabinets = new();
    private readonly StackPanel _issues = new();
    private readonly TextBlock _status = GlassWindow.Note(string.Empty);
    private readonly Button _create = GlassWindow.PrimaryButton("สร้างชุดครัว");
    private readonly List<UIElement> _actions = new();
    /// <summary>
    /// _filling is raised while Fill writes the controls, so their events don't write a half-filled
    /// form back into Spec.
    /// </summary>
    private bool _filling, _closed;

    public KitchenBuilderWindow(KitchenSpec? spec, nint owner)
    {
        _glass = new GlassWindow("Kitchen Builder", "ชุดครัว — ตั้งรูปและขนาด ดูตู้ที่จัดให้ แล้ววางบนแปลน · บันทึก/เปิดแบบได้",
            "M3 10h18v10H3z M3 14h18 M8 10v10 M14 10v10 M5 4h14v4H5z", 980, 720, owner);
        // With no spec given, a fresh one is started through KitchenLayout.Start.
        if (spec is null)
        {
            spec = new KitchenSpec();
            KitchenLayout.Start(spec);
        }
        Spec = spec;

        var form = new StackPanel();
        var head = new WrapPanel();
        head.Children.Add(Kit.Inline("ชื่อ", _name, 40));
        head.Children.Add(Kit.Inline("รูป", _shape, 40));
        head.Children.Add(Kit.Inline("แบบ", _build, 40));
        head.Children.Add(_flip);
        form.Children.Add(head);
        var layers = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var check in new[] { _base, _wall, _top })
        {
            check.Margin = new Thickness(0, 0, 12, 0);
            check.Click += (_, _) => Changed();
            layers.Children.Add(check);
        }
        _flip.Click += (_, _) => Changed();
        form.Children.Add(layers);
        var sizes = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var (key, label) in new[]
                 {
                     ("A", "ช่วง A"), ("B", "ช่วง B"), ("C", "ช่วง C"), ("Depth", "ลึก"), ("Height", "สูง"),
                     ("WallDepth", "ลึกตู้แขวน"), ("WallHeight", "สูงตู้แขวน"), ("WallBottom", "ใต้ตู้แขวน"),
                 })
        {
            (FrameworkElement host, TextBox field) = Kit.Number(0, "มม.", 96);
            // Sizes reach Spec when the field loses focus, not on every keystroke.
            field.LostFocus += (_, _) => Changed();
            _sizes[key] = field;
            var labelled = Kit.Inline(label, host, 74);
            labelled.Margin = new Thickness(0, 2, 12, 2);
            sizes.Children.Add(labelled);
        }
        form.Children.Add(sizes);
        _name.LostFocus += (_, _) => Changed();
        _shape.SelectionChanged += (_, _) => Changed();
        _build.SelectionChanged += (_, _) => Changed();
        form.Children.Add(Kit.Group("ตู้", _cabinets));
        form.Children.Add(Kit.Group("ตรวจ", _issues));
        _glass.Body = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var open = GlassWindow.SecondaryButton("เปิดแบบ…");
        open.Click += (_, _) => OpenFile?.Invoke();
        var save = GlassWindow.SecondaryButton("บันทึกแบบ…");
        save.Click += (_, _) => SaveFile?.Invoke(Spec);
        // Create is handed Spec.Copy(), while SaveFile is handed Spec itself.
        _create.Click += (_, _) => Create?.Invoke(Spec.Copy());
        // The buttons that SetBusy disables together.
        _actions.AddRange([open, save, _create]);
        _glass.SetFooter(_status, [open, save, _create]);

        // Once the window is closed, Show, Hide and Activate do nothing.
        Window.Closed += (_, _) =>
        {
            _closed = true;
            Closed?.Invoke();
        };
        Fill();
    }

    public Window Window => _glass.Window;
    public bool IsClosed => _closed;

    /// <summary>The kitchen as the form holds it now.</summary>
    public KitchenSpec Spec { get; private set; }

    public event Action? Closed, OpenFile;
    public event Action<KitchenSpec>? SaveFile, Create;

    public void Show() { if (!_closed) Window.Show(); }
    public void Hide() { if (!_closed) Window.Hide(); }

    public void Activate()
    {
        if (_closed) return;
        Window.Show();
        // A minimized window is restored before being activated.
        if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
        Window.Activate();
    }

    /// <summary>A kitchen opened from a file takes the form's place.</summary>
    public void Load(KitchenSpec spec)
    {
        Spec = spec;
        Fill();
        SetStatus("เปิดแบบ " + spec.Name + " แล้ว", false);
    }

    public void SetStatus(string text, bool problem)
    {
        _status.Text = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
    }

    public void SetBusy(bool busy)
    {
        foreach (var action in _actions) action.IsEnabled = !busy;
        // The loop above enables Create even when the layout can't be built, so Pour runs to set
        // it back from CanCreate.
        if (!busy) Pour();
    }

    /// <summary>The form reads the spec.</summary>
    private void Fill()
    {
        _filling = true;
        _name.Text = Spec.Name;
        _shape.SelectedItem = Spec.Shape;
        _build.SelectedItem = Spec.Build;
        _flip.IsChecked = Spec.Flip;
        _base.IsChecked = Spec.BaseOn;
        _wall.IsChecked = Spec.WallOn;
        _top.IsChecked = Spec.TopOn;
        foreach (var (key, field) in _sizes)
            field.Text = Size(key).ToString(CultureInfo.InvariantCulture);
        _filling = false;
        Pour();
    }

    /// <summary>The spec reads the form, and the layout is poured again.</summary>
    private void Changed()
    {
        if (_filling) return;
        // A blank name keeps the previous name.
        Spec.Name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : Spec.Name;
        if (_shape.SelectedItem is KitchenShape shape) Spec.Shape = shape;
        if (_build.SelectedItem is CounterBuild build) Spec.Build = build;
        Spec.Flip = _flip.IsChecked == true;
        Spec.BaseOn = _base.IsChecked == true;
        Spec.WallOn = _wall.IsChecked == true;
        Spec.TopOn = _top.IsChecked == true;
        // A value that won't parse, or is zero or below, is ignored: typing "0" into A leaves
        // Spec.A unchanged while the field still shows "0" until the next Fill.
        foreach (var (key, field) in _sizes)
            if (double.TryParse(field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0)
                SetSize(key, value);
        Pour();
    }

    private void Pour()
    {
        // Auto runs first so that the cabinets listed below are those poured from the current
        // spec.
        var result = KitchenLayout.Auto(Spec);
        _cabinets.Children.Clear();
        foreach (var run in Spec.Runs)
        {
            // Only base-layer cabinets are listed, one line per run in offset order.
            var line = string.Join(" · ", Spec.Cabinets
                .Where(c => c.Run == run && c.Layer == CabinetLayer.Base)
                .OrderBy(c => c.Offset)
                .Select(c => $"{c.Id} {Cabinet.Thai(c.Kind)} {c.Width:0}"));
            _cabinets.Children.Add(new TextBlock { Text = $"ช่วง {run} ({Spec.Length(run):0}): {line}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
        }
        _issues.Children.Clear();
        foreach (var issue in result.Issues)
            _issues.Children.Add(new TextBlock
            {
                Text = issue.Message, TextWrapping = TextWrapping.Wrap,
                Foreground = Arctic.Brush(issue.Severity == IssueSeverity.Fail ? "Danger" : "Muted"),
            });
        // With no issues, a "ready" line stands in for an empty list.
        if (result.Issues.Count == 0) _issues.Children.Add(new TextBlock { Text = "พร้อมสร้าง", Foreground = Arctic.Brush("Muted") });
        _create.IsEnabled = result.CanCreate;
    }

    /// <summary>
    /// Any key other than those named maps to WallBottom, as it does in SetSize, so the keys must
    /// match the constructor's list.
    /// </summary>
    private double Size(string key) => key switch
    {
        "A" => Spec.A, "B" => Spec.B, "C" => Spec.C, "Depth" => Spec.Depth, "Height" => Spec.Height,
        "WallDepth" => Spec.WallDepth, "WallHeight" => Spec.WallHeight, _ => Spec.WallBottom,
    };

    private void SetSize(string key, double value)
    {
        switch (key)
        {
            case "A": Spec.A = value; break;
            case "B": Spec.B = value; break;
            case "C": Spec.C = value; break;
            case "Depth": Spec.Depth = value; break;
            case "Height": Spec.Height = value; break;
            case "WallDepth": Spec.WallDepth = value; break;
            case "WallHeight": Spec.WallHeight = value; break;
            default: Spec.WallBottom = value; break;
        }
    }
}
