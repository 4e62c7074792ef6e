/*
 * Runs a modal WPF dialog that hosts a Leaflet page in WebView2. On that page the user clicks
 * boundary pins on a deed picture, may draw a front line, and places a paper frame. The C# side
 * keeps all the state: the page draws only what it is sent, and it posts user actions back to
 * OnMessage as typed messages. Post sends image, pins and frame commands to the page, and it sends
 * nothing until the page has reported ready. Once the pins are closed and the rai/ngan/wa area
 * parses, MetresPerPixel turns pixels into metres and Calibrate fills in a suggested scale and
 * frame centre. Generate then packs everything into the SiteImportInput that Show returns.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Obtalix.Core.SitePlan;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;
using Obtalix.Revit.App.Online;
using Obtalix.Ui;
using Obtalix.Ui.Theme;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// The import window: click the boundary pins on the image (Leaflet), calibrate to the deed area, place a
/// paper frame on it.
/// </summary>
public sealed class SitePlanImport
{
    /// <summary>
    /// Must equal the host in the URL passed to Navigate in StartPage, because the page folder is
    /// served only under this name.
    /// </summary>
    private const string Host = "obtalix-deed.local";

    private readonly GlassWindow _glass;
    private readonly WebView2 _web = new();
    /// <summary>
    /// Pin positions in picture pixels, in Leaflet CRS.Simple terms: X comes from the page's lng
    /// and Y from its lat.
    /// </summary>
    private readonly List<Pt> _pins = [];
    /// <summary>
    /// Runs parallel to _pins and must keep the same count, since SendPins and RenderPins index
    /// both lists together. An empty entry is shown as the default numbered label.
    /// </summary>
    private readonly List<string> _names = [];
    private string _image;
    /// <summary>
    /// Set by PixelSize for the current picture; it scales the image overlay on the page and the
    /// ground extents in Calibrate.
    /// </summary>
    private double _widthPx;
    private double _heightPx;
    /// <summary>
    /// Either one of MapPaper.Names or the custom entry, which CurrentPaper builds from the width
    /// and height boxes.
    /// </summary>
    private string _paper = "A3";
    private bool _landscape = true;
    /// <summary>
    /// Zero means no scale has been chosen yet. Calibrate then takes the suggested one, and
    /// SendFrame and UpdateGenerate treat zero as not ready.
    /// </summary>
    private int _scaleValue;
    /// <summary>
    /// Frame centre in picture pixels. It stays null until Calibrate suggests one or a saved frame
    /// is restored, and a drag on the page replaces it.
    /// </summary>
    private Pt? _frameCentre;
    /// <summary>
    /// Null until StartPage has created the folder, so any ShowImage call before that does nothing.
    /// </summary>
    private string? _pageFolder;
    /// <summary>
    /// Set only by the page's ready message. Until then Post drops everything, and the ready
    /// handler resends the full state.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Only set true once there are at least three pins, either by clicking the first pin or by
    /// restoring a closed plot.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Front line as exactly two pixel points, or null when none has been drawn.
    /// </summary>
    private List<Pt>? _front;
    /// <summary>
    /// Undo history; each entry is the state before one edit. _forward holds the states undone
    /// since the last new edit.
    /// </summary>
    private readonly Stack<Snapshot> _back = new();
    private readonly Stack<Snapshot> _forward = new();
    private readonly TextBlock _frontText = new() { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _fileText = new() { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel _pinList = new();
    private readonly TextBox _rai = Box(44), _ngan = Box(40), _wa = Box(56);
    private readonly TextBlock _size = Muted("");
    private readonly StackPanel _papers = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _sides = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _width = new() { Width = 60, Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _height = new() { Width = 60, Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox _scale = new() { Width = 150, Height = 30 };
    private readonly TextBlock _ground = new() { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    /// <summary>
    /// Tick starts every box checked. The constructor then overwrites four of them from the saved
    /// choices, and _picture keeps its checked start.
    /// </summary>
    private readonly CheckBox _areaSides = Tick("เนื้อที่กลางแปลง + ระยะข้าง"), _pinNames = Tick("ชื่อหมุด"),
        _north = Tick("ทิศเหนือ (LORRIVAN_NorthArrow)"), _table = Tick("ตารางหมุด / ระยะ"),
        _picture = Tick("รูปโฉนดในกรอบ (วางไว้หลัง · ปรับโปร่ง/ซ่อนได้)");
    private readonly TextBlock _status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
    private readonly Button _generate;
    /// <summary>
    /// Stays null unless Generate succeeds, and Show returns null in that case.
    /// </summary>
    private SiteImportInput? _result;

    /// <summary>
    /// Holds copied lists, so later edits to _pins, _names or _front cannot change a saved entry.
    /// </summary>
    private sealed record Snapshot(List<Pt> Pins, List<string> Names, bool Closed, List<Pt>? Front);

    /// <summary>
    /// Leaflet page with L.CRS.Simple, so latitude and longitude equal picture pixel y and x over
    /// an overlay spanning [0,0]-[H,W]. Leaflet itself loads from cdnjs. The page keeps no pin
    /// state of its own: it redraws from each pins or frame message and posts clicks, drags and
    /// toolbar actions.
    /// </summary>
    private const string Page = """
<!doctype html><html><head><meta charset="utf-8">
<link rel="stylesheet" href="https://cdnjs.cloudflare.com/ajax/libs/leaflet/1.9.4/leaflet.min.css">
<script src="https://cdnjs.cloudflare.com/ajax/libs/leaflet/1.9.4/leaflet.min.js"></script>
<style>html,body,#map{margin:0;height:100%;font-family:Tahoma,sans-serif;background:#eef3f9}
.kh-pin{width:14px;height:14px;border-radius:50%;background:#fff;border:3px solid #c8321f;box-sizing:border-box;cursor:move}
.kh-handle{background:#fff;border:3px solid #1b5ea6;border-radius:3px;box-sizing:border-box;cursor:nesw-resize}
.kh-tag{background:#1b5ea6;color:#fff;padding:3px 8px;border-radius:4px;font-size:12px;white-space:nowrap;cursor:move}
.leaflet-tooltip.kh-name{background:#0f2740;color:#fff;border:0;border-radius:4px;padding:1px 6px;font-size:11px}
.leaflet-tooltip.kh-name:before{display:none}
.leaflet-tooltip.kh-front{background:#b42318;color:#fff;border:0;border-radius:4px;padding:1px 6px;font-size:11px}
.leaflet-tooltip.kh-front:before{display:none}
#bar{position:absolute;left:50%;bottom:14px;transform:translateX(-50%);z-index:1000;display:flex;gap:4px;align-items:center;
  background:#f7fafd;border:1px solid #d5e1ee;border-radius:10px;padding:6px;box-shadow:0 6px 18px rgba(15,39,64,.18);font-size:12px}
#bar button{font:12px Tahoma,sans-serif;border:1px solid #d5e1ee;background:#fff;color:#0f2740;border-radius:7px;padding:6px 10px;cursor:pointer;display:flex;align-items:center;gap:6px;white-space:nowrap}
#bar button.on{background:#d6e4f3;border-color:#1b5ea6;color:#1b5ea6;font-weight:bold}
#bar button:disabled{opacity:.4;cursor:default}
#bar .sep{width:1px;height:24px;background:#d5e1ee;margin:0 4px}</style>
</head><body><div id="map"></div>
<div id="bar">
 <button id="undo" title="ย้อนกลับ">&#8630; ย้อนกลับ</button>
 <button id="redo" title="เดินหน้า">&#8631; เดินหน้า</button>
 <span class="sep"></span>
 <button id="pin" class="on" title="คลิกหมุดบนรูปทีละจุด · คลิกหมุดแรก = ปิดกรอบ"><svg width="16" height="16" viewBox="0 0 16 16"><path d="M3 5L12 3L13 12L4 13Z" fill="none" stroke="#0f2740" stroke-width="1.3"/><circle cx="3" cy="5" r="2" fill="#fff" stroke="#c8321f" stroke-width="1.4"/></svg>ตำแหน่งหมุด</button>
 <button id="flip" title="สลับด้านที่หน้าอาคารหัน (หรือคลิกที่ลูกศร)">&#8644; สลับด้าน</button>
 <button id="front" title="คลิก 2 จุด ขนานด้านหน้าอาคาร · ลูกศรชี้ทางที่หน้าอาคารหัน"><svg width="16" height="16" viewBox="0 0 16 16"><path d="M2 12L14 4" stroke="#b42318" stroke-width="1.6" stroke-dasharray="3 2"/></svg>แนวหน้าอาคาร</button>
</div><script>
const map = L.map('map', { crs: L.CRS.Simple, minZoom: -5, maxZoom: 4, zoomSnap: 0.25, attributionControl: false });
const post = o => window.chrome.webview.postMessage(o);
let img = null, W = 0, H = 0, f = null, rect = null, handle = null, tag = null;
const pinLayer = L.layerGroup().addTo(map);
let line = null, markers = [];
map.getContainer().style.cursor = 'crosshair';
let mode = 'pin', frontFrom = null, frontLine = null, rubber = null;
const bar = document.getElementById('bar');
L.DomEvent.disableClickPropagation(bar);
function setMode(m) { mode = m; frontFrom = null; if (rubber) { rubber.remove(); rubber = null; }
  document.getElementById('pin').classList.toggle('on', m === 'pin'); document.getElementById('front').classList.toggle('on', m === 'front'); }
document.getElementById('pin').onclick = () => setMode('pin');
document.getElementById('front').onclick = () => setMode('front');
document.getElementById('undo').onclick = () => post({ type: 'undo' });
document.getElementById('flip').onclick = () => post({ type: 'flip' });
document.getElementById('redo').onclick = () => post({ type: 'redo' });
map.on('click', e => {
  if (mode === 'pin') { post({ type: 'click', x: e.latlng.lng, y: e.latlng.lat, first: false }); return; }
  if (!frontFrom) { frontFrom = e.latlng; return; }
  post({ type: 'front', x1: frontFrom.lng, y1: frontFrom.lat, x2: e.latlng.lng, y2: e.latlng.lat });
  frontFrom = null; if (rubber) { rubber.remove(); rubber = null; }
});
map.on('mousemove', e => {
  if (mode !== 'front' || !frontFrom) return;
  if (!rubber) rubber = L.polyline([frontFrom, e.latlng], { color: '#b42318', weight: 2, dashArray: '6 5', interactive: false }).addTo(map);
  else rubber.setLatLngs([frontFrom, e.latlng]);
});
// The front line and its arrow: the house faces to the left of first → second point; a click on the arrow flips it.
function drawFront(f) {
  if (frontLine) { frontLine.remove(); frontLine = null; }
  document.getElementById('flip').disabled = !f;
  if (!f) return;
  frontLine = L.layerGroup().addTo(map);
  L.polyline([[f[0].y, f[0].x], [f[1].y, f[1].x]], { color: '#b42318', weight: 3, dashArray: '10 6', interactive: false }).addTo(frontLine);
  const dx = f[1].x - f[0].x, dy = f[1].y - f[0].y, len = Math.hypot(dx, dy);
  if (len < 1) return;
  const ux = dx / len, uy = dy / len, nx = -uy, ny = ux;
  const mx = (f[0].x + f[1].x) / 2, my = (f[0].y + f[1].y) / 2;
  const L1 = Math.max(len * 0.35, 20), h = L1 * 0.32;
  const tx = mx + nx * L1, ty = my + ny * L1;
  const flip = ev => { L.DomEvent.stopPropagation(ev); post({ type: 'flip' }); };
  L.polyline([[my, mx], [ty - ny * h * 0.6, tx - nx * h * 0.6]], { color: '#b42318', weight: 5 }).on('click', flip).addTo(frontLine);
  L.polygon([[ty, tx], [ty - ny * h + uy * h * 0.55, tx - nx * h + ux * h * 0.55], [ty - ny * h - uy * h * 0.55, tx - nx * h - ux * h * 0.55]],
    { color: '#b42318', weight: 1, fillColor: '#b42318', fillOpacity: 1 }).on('click', flip).addTo(frontLine)
    .bindTooltip('หน้าอาคาร', { permanent: true, direction: 'top', className: 'kh-front' });
}
function drawPins(m) {
  pinLayer.clearLayers(); markers = [];
  const pts = m.pins.map(p => [p.y, p.x]);
  if (pts.length > 1) L.polyline(m.closed ? [...pts, pts[0]] : pts, { color: '#d9541e', weight: 3, dashArray: m.closed ? null : '8 5' }).addTo(pinLayer);
  m.pins.forEach((p, i) => {
    const k = L.marker([p.y, p.x], { draggable: true, icon: L.divIcon({ className: 'kh-pin', iconSize: [14, 14] }) }).addTo(pinLayer);
    k.bindTooltip(p.name, { permanent: true, direction: 'top', offset: [0, -8], className: 'kh-name' });
    k.on('click', ev => { L.DomEvent.stopPropagation(ev); if (mode === 'pin') post({ type: 'click', x: p.x, y: p.y, first: i === 0 }); });
    k.on('dragend', ev => { const q = ev.target.getLatLng(); post({ type: 'drag', i, x: q.lng, y: q.lat }); });
    markers.push(k);
  });
}
function box() { return [[f.y - f.h / 2, f.x - f.w / 2], [f.y + f.h / 2, f.x + f.w / 2]]; }
function drawFrame() {
  const b = box();
  if (!rect) {
    rect = L.rectangle(b, { color: '#1b5ea6', weight: 3, dashArray: '10 6', fillOpacity: 0.04, interactive: false }).addTo(map);
    handle = L.marker(b[1], { draggable: true, icon: L.divIcon({ className: 'kh-handle', iconSize: [16, 16] }) }).addTo(map);
    handle.on('dragend', e => { const p = e.target.getLatLng(); const w = 2 * Math.abs(p.lng - f.x), h = 2 * Math.abs(p.lat - f.y); post({ type: 'resize', w: Math.max(w, h * f.w / f.h) }); });
    tag = L.marker([b[1][0], b[0][1]], { draggable: true, icon: L.divIcon({ className: '', html: '', iconSize: null, iconAnchor: [-6, -6] }) }).addTo(map);
    let from = null;
    tag.on('dragstart', e => { from = { lat: e.target.getLatLng().lat - f.y, lng: e.target.getLatLng().lng - f.x }; });
    tag.on('drag', e => { const p = e.target.getLatLng(); f.x = p.lng - from.lng; f.y = p.lat - from.lat; const bb = box(); rect.setBounds(bb); handle.setLatLng(bb[1]); });
    tag.on('dragend', () => { post({ type: 'move', x: f.x, y: f.y }); drawFrame(); });
  }
  rect.setBounds(b); handle.setLatLng(b[1]); tag.setLatLng([b[1][0], b[0][1]]);
  tag.setIcon(L.divIcon({ className: '', html: '<div class="kh-tag">' + f.mw.toFixed(1) + ' × ' + f.mh.toFixed(1) + ' ม. · ลากย้าย</div>', iconSize: null, iconAnchor: [-6, -6] }));
  [rect, handle, tag].forEach(l => l.addTo(map));
}
window.chrome.webview.addEventListener('message', e => {
  const m = e.data;
  if (m.cmd === 'image') {
    W = m.w; H = m.h;
    if (img) { img.remove(); img = null; }
    img = L.imageOverlay(m.url, [[0, 0], [H, W]]).addTo(map);
    map.fitBounds([[0, 0], [H, W]], { padding: [20, 20] });
  }
  if (m.cmd === 'pins') { drawPins(m); drawFront(m.front); document.getElementById('undo').disabled = !m.canUndo; document.getElementById('redo').disabled = !m.canRedo; }
  if (m.cmd === 'frame') {
    if (!m.show) { [rect, handle, tag].forEach(l => l && l.remove()); return; }
    f = m; drawFrame();
    if (m.fit) map.fitBounds(box(), { padding: [40, 40] });
  }
});
post({ type: 'ready' });
</script></body></html>
""";

    /// <summary>
    /// The window is built here, and no page message can arrive before Loaded starts WebView2.
    /// </summary>
    private SitePlanImport(nint owner, string image, SitePlanData current)
    {
        _image = image;
        (_widthPx, _heightPx) = PixelSize(image);
        var source = current.Source;
        // A saved session is restored only when its stored picture path matches this one, ignoring
        // case. Another picture starts with no pins, front line or frame.
        if (source is not null && string.Equals(source.ImagePath, image, StringComparison.OrdinalIgnoreCase))
        {
            _pins.AddRange(source.PinsPx);
            // The saved pin names are used only when their count matches the saved pixel pins;
            // otherwise blanks are used so _names stays parallel to _pins.
            _names.AddRange(current.Pins.Count == source.PinsPx.Count ? current.Pins.Select(p => p.Name) : source.PinsPx.Select(_ => ""));
            // A closed plot with fewer than three pins is reopened rather than restored as closed.
            _closed = current.Closed && _pins.Count >= 3;
            _frameCentre = source.FrameCentrePx;
            _front = source.FrontPx is { Count: 2 } fr ? fr.ToList() : null;
            if (current.Frame is { } frame)
            {
                _scaleValue = frame.Scale;
                // A paper name that MapPaper does not know becomes the custom entry. The width and
                // height boxes below still receive its millimetres, so CurrentPaper rebuilds the
                // same size.
                if (!MapPaper.Names.Contains(frame.Paper.Name)) { _paper = "กำหนดเอง"; _landscape = true; }
                else (_paper, _landscape) = (frame.Paper.Name, frame.Paper.WidthMm > frame.Paper.HeightMm);
                _width.Text = frame.Paper.WidthMm.ToString("0", CultureInfo.InvariantCulture);
                _height.Text = frame.Paper.HeightMm.ToString("0", CultureInfo.InvariantCulture);
            }
        }
        // The saved area in square metres is split back into rai, ngan and wa for the three boxes.
        if (current.DeedAreaM2 is { } area)
        {
            var t = ThaiArea.FromSquareMetres(area);
            _rai.Text = t.Rai.ToString(CultureInfo.InvariantCulture);
            _ngan.Text = t.Ngan.ToString(CultureInfo.InvariantCulture);
            // Wa is stored in tenths. For example, 375 tenths gives 37.5 and 400 tenths gives 40
            // through the "0.#" format.
            _wa.Text = ((double)t.WaTenths / 10).ToString("0.#", CultureInfo.InvariantCulture);
        }
        var shown = current.Shown;
        (_areaSides.IsChecked, _pinNames.IsChecked, _north.IsChecked, _table.IsChecked) =
            (shown.AreaAndSides, shown.PinNames, shown.North, shown.Table);
        _glass = new GlassWindow("นำเข้ารูปโฉนด", "คลิกหมุดบนรูป · กรอกเนื้อที่ · วางกรอบกระดาษ → สร้างเส้นเขตและป้าย",
            "M3 17l5-11 12 2 1 12z M12 9.5a2 2 0 1 0 .01 0z", 1480, 880, owner, false);
        _generate = GlassWindow.PrimaryButton("สร้างผังบริเวณ");
        _generate.Click += (_, _) => Generate();
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", true);
        cancel.Click += (_, _) => _glass.Close();
        _glass.SetFooter(new TextBlock(), cancel, _generate);

        // Layout: the left column holds picture, area and paper sections. The right column docks
        // the build options and status to its bottom, with the scrolling pin list above. The web
        // view is the last child, so it fills the centre.
        var side = new StackPanel { Width = 330, Margin = new Thickness(0, 0, 16, 0) };
        side.Children.Add(Section("1 · รูปโฉนด", ImagePart()));
        side.Children.Add(Section("2 · เนื้อที่ตามโฉนด", AreaPart()));
        side.Children.Add(Section("3 · กรอบกระดาษ", PaperPart()));
        var bar = new DockPanel { Width = 300, Margin = new Thickness(16, 0, 0, 0) };
        var status = new StackPanel();
        status.Children.Add(Section("สิ่งที่สร้าง", MakePart()));
        status.Children.Add(_status);
        DockPanel.SetDock(status, Dock.Bottom);
        bar.Children.Add(status);
        var pinsPanel = new StackPanel();
        pinsPanel.Children.Add(Section("หมุดหลักเขต", PinsPart()));
        bar.Children.Add(new ScrollViewer { Content = pinsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var row = new DockPanel { Margin = new Thickness(20, 12, 20, 12) };
        DockPanel.SetDock(side, Dock.Left);
        DockPanel.SetDock(bar, Dock.Right);
        row.Children.Add(new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        row.Children.Add(bar);
        row.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10), ClipToBounds = true,
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            Child = _web,
        });
        _glass.Body = row;
        // WebView2 is started only once the window has loaded; StartPage finishes asynchronously
        // after the dialog is already showing.
        _glass.Window.Loaded += async (_, _) => await StartPage();
        // Every keystroke in the area boxes recalibrates, so the size text and frame follow the
        // typed area.
        foreach (var box in new[] { _rai, _ngan, _wa })
            box.TextChanged += (_, _) => Calibrate(false);

        _fileText.Text = "รูปโฉนดที่เลือกไว้ · เปลี่ยนรูปได้ (หมุดและกรอบเริ่มใหม่)";
        // These fill the side panels straight away. Their posts to the page are dropped until
        // ready, and the ready handler sends them again.
        PinsChanged();
        RenderPaper();
    }

    /// <summary>Shows the window; the chosen input and the picture it was made on, or null when cancelled.</summary>
    public static (SiteImportInput Input, string Image)? Show(nint owner, string image, SitePlanData current)
    {
        // ShowDialog blocks until the dialog closes, either through Generate setting DialogResult
        // or through cancel.
        var import = new SitePlanImport(owner, image, current);
        import._glass.Window.ShowDialog();
        // The picture is returned with the input because ChangeImage may have replaced the one
        // passed in.
        return import._result is { } result ? (result, import._image) : null;
    }

    /// <summary>The picture's size in pixels, read from the file header.</summary>
    private static (double Width, double Height) PixelSize(string image)
    {
        // DelayCreation lets the decoder report the first frame's size without building the full
        // bitmap.
        var frame = BitmapDecoder.Create(new Uri(image), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>Picks another picture; pins, front line and frame belonged to the old one and start over.</summary>
    private void ChangeImage()
    {
        // Only jpg, jpeg and png files are offered.
        var open = new OpenFileDialog
        {
            Filter = "ภาพ (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            Title = "เลือกรูปโฉนดที่ดิน",
        };
        if (open.ShowDialog(_glass.Window) != true) return;
        // From here on, the path that LayerPicture.Keep returns is the picture in use, and it is
        // what Show hands back.
        _image = LayerPicture.Keep(open.FileName);
        (_widthPx, _heightPx) = PixelSize(_image);
        // All pin, front and frame state is in the old picture's pixels, so it is cleared. History
        // is cleared too, because undo would otherwise restore points from the other picture.
        // _scaleValue is kept, so a later calibration reuses the chosen scale.
        _pins.Clear(); _names.Clear();
        _closed = false; _front = null; _frameCentre = null;
        _back.Clear(); _forward.Clear();
        _fileText.Text = Path.GetFileName(open.FileName);
        ShowImage();
        PinsChanged();
    }

    /// <summary>
    /// Copies the picture under a fresh name into the page folder (earlier copies are removed first, so
    /// random names don't pile up) and hands the page that name over the virtual host.
    /// </summary>
    private void ShowImage()
    {
        // Without a page folder there is nowhere to serve the copy from. ready calls this again
        // once StartPage has set the folder.
        if (_pageFolder is null) return;
        // Earlier copies are removed first. A copy that cannot be deleted, for example one still
        // in use, is left in place rather than stopping the import.
        foreach (var old in Directory.GetFiles(_pageFolder, "deed-*"))
        {
            try { File.Delete(old); }
            catch (IOException) { }
        }
        // A new name for every copy means each picture gets a different URL on the page.
        var name = "deed-" + Guid.NewGuid().ToString("N") + Path.GetExtension(_image).ToLowerInvariant();
        File.Copy(_image, Path.Combine(_pageFolder, name));
        // The url is relative, so the page resolves it against the virtual host that serves the
        // same folder.
        Post(new { cmd = "image", url = name, w = _widthPx, h = _heightPx });
    }

    private UIElement ImagePart()
    {
        var side = new StackPanel();
        var change = Chip("เลือกรูปใหม่…", false, ChangeImage);
        change.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        side.Children.Add(change);
        _fileText.Foreground = Arctic.Brush("Muted");
        side.Children.Add(_fileText);
        return side;
    }

    private UIElement PinsPart()
    {
        var side = new StackPanel();
        side.Children.Add(_pinList);
        _frontText.Foreground = Arctic.Brush("Muted");
        side.Children.Add(_frontText);
        return side;
    }

    // ------------------------------------------------------------ history (ย้อนกลับ/เดินหน้า) --
    private void Remember()
    {
        _back.Push(new Snapshot(_pins.ToList(), _names.ToList(), _closed, _front?.ToList()));
        _forward.Clear();
    }

    /// <summary>
    /// Shared by undo and redo. The current state goes onto the opposite stack before the popped
    /// one is restored, so the two calls reverse each other. An empty source stack does nothing.
    /// </summary>
    private void Step(Stack<Snapshot> from, Stack<Snapshot> to)
    {
        if (from.Count == 0) return;
        to.Push(new Snapshot(_pins.ToList(), _names.ToList(), _closed, _front?.ToList()));
        var snapshot = from.Pop();
        _pins.Clear(); _pins.AddRange(snapshot.Pins);
        _names.Clear(); _names.AddRange(snapshot.Names);
        (_closed, _front) = (snapshot.Closed, snapshot.Front);
        // Restoring goes through PinsChanged, so the list, page and calibration all follow the
        // restored state.
        PinsChanged();
    }

    /// <summary>
    /// Rebuilds the whole list from scratch on every call, one name box per pin, below a count and
    /// a closed-or-open badge.
    /// </summary>
    private void RenderPins()
    {
        _pinList.Children.Clear();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        head.Children.Add(new TextBlock { Text = $"{_pins.Count} หมุด", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(BarKit.Chip(_closed ? "ปิดกรอบแล้ว" : "ยังไม่ปิดกรอบ", _closed ? "Success" : "Warning"));
        _pinList.Children.Add(head);

        if (_pins.Count == 0)
            _pinList.Children.Add(Muted("เลือก หมุด บนแถบใต้รูป แล้วคลิกหมุดทีละจุดตามลำดับรอบแปลง · คลิกหมุดแรกอีกครั้ง = ปิดกรอบ"));
        for (var i = 0; i < _pins.Count; i++)
        {
            // Copied so each handler keeps its own pin index rather than the loop's final value.
            var index = i;
            var name = new TextBox { Text = _names[i], Width = 170, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), ToolTip = "ชื่อตามโฉนด (ว่าง = หมุด n)" };
            // Name edits push no snapshot and only resend pins, without rebuilding this list, so
            // the text box being typed in keeps focus.
            name.TextChanged += (_, _) => { _names[index] = name.Text; SendPins(); };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = $"หมุด {i + 1}", Width = 64, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(name);
            _pinList.Children.Add(row);
        }
    }

    /// <summary>
    /// The single refresh after any change to pins, closure or front line. It updates the
    /// front-line text, the list, the page and the calibration, in that order.
    /// </summary>
    private void PinsChanged()
    {
        // FacingBearing gives null when there is no front line. In that case the hint for drawing
        // one is shown and no rotation is described.
        _frontText.Text = SiteImport.FacingBearing(_front) is { } b
            ? $"หน้าอาคารหัน{SiteImport.CompassName(b)} ({b:0}°) ตามลูกศร — คลิกลูกศรหรือ ⇄ สลับด้าน · " +
              "สร้างแล้วแปลนเป็น True North ด้านล่างของแปลน (หน้าอาคาร) หันตามลูกศร"
            : "แนวหน้าอาคาร: ยังไม่วาด (ไม่หมุนทิศ) — เลือก แนวหน้าอาคาร บนแถบ แล้วคลิก 2 จุดขนานด้านหน้าอาคาร · ลูกศรชี้ทางที่หน้าอาคารหัน";
        RenderPins();
        SendPins();
        Calibrate(false);
    }

    private UIElement AreaPart()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (name, box) in new[] { ("ไร่", _rai), ("งาน", _ngan), ("ตร.วา", _wa) })
        {
            // The first label gets no left margin; the later labels are spaced 10 from the box
            // before them.
            row.Children.Add(Muted(name, row.Children.Count == 0 ? 0 : 10));
            row.Children.Add(box);
        }
        var side = new StackPanel();
        side.Children.Add(row);
        side.Children.Add(_size);
        return side;
    }

    /// <summary>The deed area in square metres, or null while rai/ngan/wa do not parse.</summary>
    private double? DeedM2()
        => ThaiArea.TryParse(_rai.Text, _ngan.Text, _wa.Text, out var t, out _) ? t.SquareMetres : null;

    /// <summary>Metres per picture pixel — once the pins are closed and the deed area parses.</summary>
    private double? MetresPerPixel()
        => _closed && DeedM2() is { } m2 ? SiteImport.MetresPerPixel(_pins, m2) : null;

    /// <summary>
    /// Shows the calibrated size and keeps the paper frame on the page in step with it. When no
    /// metres-per-pixel value exists yet, it hides the frame instead and explains what is missing.
    /// </summary>
    private void Calibrate(bool fit)
    {
        if (MetresPerPixel() is not { } mpp)
        {
            // All three area boxes blank counts as "not entered yet" rather than as a parse error.
            var empty = string.IsNullOrWhiteSpace(_rai.Text + _ngan.Text + _wa.Text);
            _size.Text = !_closed ? "ปิดกรอบหมุดก่อน แล้วกรอกเนื้อที่ — รูปจึงรู้ขนาดจริง"
                : empty ? "กรอกเนื้อที่ตามโฉนด — รูปจึงรู้ขนาดจริง"
                : ThaiArea.TryParse(_rai.Text, _ngan.Text, _wa.Text, out _, out var reason) ? "" : reason;
            // The red colour is used only for a real problem: the plot is closed, the area is not
            // blank, and it still fails to parse.
            _size.Foreground = Arctic.Brush(!_closed || empty || DeedM2() is not null ? "Muted" : "Danger");
            Post(new { cmd = "frame", show = false });
            UpdateGenerate();
            return;
        }
        _size.Foreground = Arctic.Brush("Muted");
        // Ground extents of the whole picture. For example, 2000 px at 0.05 m per pixel gives
        // 100.0 m, and one pixel reads as 5 cm.
        var (sx, sy) = (_widthPx * mpp, _heightPx * mpp);
        _size.Text = $"รูปทั้งภาพบนพื้นที่ {sx:N1} × {sy:N1} ม. · 1 พิกเซล = {mpp * 100:0.##} ซม.";
        // A suggestion is needed when either the centre or the scale is missing, but only the
        // missing one is filled below.
        if (_frameCentre is not { } || _scaleValue == 0)
        {
            var frame = SitePlanDraw.SuggestFrame(
                _pins.Select((p, i) => new SitePin(i.ToString(), "", new Pt(p.X * mpp * 1000, p.Y * mpp * 1000))).ToList(),
                _paper == "กำหนดเอง" ? "A3" : _paper, _landscape);
            if (_scaleValue == 0) _scaleValue = frame.Scale;
            // The suggested centre is converted back from millimetres to pixels. For example,
            // 50000 mm at 0.05 m per pixel gives 50000 / 0.05 / 1000 = 1000 px.
            _frameCentre ??= new Pt(frame.Centre.X / mpp / 1000, frame.Centre.Y / mpp / 1000);
            RenderPaper();
            // Forced on so the page zooms onto a newly suggested frame.
            fit = true;
        }
        SendFrame(fit);
        UpdateGenerate();
    }

    private UIElement PaperPart()
    {
        var side = new StackPanel();
        side.Children.Add(_papers);
        side.Children.Add(_sides);
        var custom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        custom.Children.Add(Muted("กว้าง", 0));
        custom.Children.Add(_width);
        custom.Children.Add(Muted("สูง (มม.)", 10));
        custom.Children.Add(_height);
        // Typing a size switches to the custom paper, applied when the box loses focus rather than
        // on each keystroke.
        _width.LostFocus += (_, _) => { _paper = "กำหนดเอง"; RenderPaper(); SendFrame(false); };
        _height.LostFocus += (_, _) => { _paper = "กำหนดเอง"; RenderPaper(); SendFrame(false); };
        side.Children.Add(custom);
        var scale = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        scale.Children.Add(Muted("สเกล", 0));
        // Each scale entry carries its int value in Tag, which the handler and RenderPaper compare
        // against _scaleValue.
        foreach (var s in SitePlanDraw.Scales)
            _scale.Items.Add(new ComboBoxItem { Content = $"1:{s:N0}", Tag = s });
        _scale.SelectionChanged += (_, _) =>
        {
            // RenderPaper sets SelectedItem, which raises this event again. The s != _scaleValue
            // guard stops that from looping back into RenderPaper.
            if (_scale.SelectedItem is ComboBoxItem { Tag: int s } && s != _scaleValue) { _scaleValue = s; RenderPaper(); SendFrame(false); }
        };
        scale.Children.Add(_scale);
        scale.Children.Add(_ground);
        side.Children.Add(scale);
        side.Children.Add(Muted("ลากป้ายบนกรอบเพื่อย้าย · ลากมุมขวาบนเพื่อย่อขยาย (สเกลปัดเป็นค่ากลม)"));
        return side;
    }

    /// <summary>
    /// Unparsable custom sizes, or sizes under 20 mm, fall back to 297 × 210.
    /// </summary>
    private MapPaper CurrentPaper() => _paper == "กำหนดเอง"
        ? MapPaper.Custom(Number(_width.Text, 297), Number(_height.Text, 210))
        : MapPaper.Of(_paper, _landscape);

    /// <summary>
    /// Accepts invariant-culture floats, exponents included; any value below 20 is replaced by the
    /// fallback.
    /// </summary>
    private static double Number(string text, double fallback)
        => double.TryParse(text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 20 ? v : fallback;

    /// <summary>
    /// The chips are rebuilt on every call because Chip fixes the selected style when a button is
    /// created.
    /// </summary>
    private void RenderPaper()
    {
        _papers.Children.Clear();
        foreach (var name in MapPaper.Names.Append("กำหนดเอง"))
            _papers.Children.Add(Chip(name, name == _paper, () => { _paper = name; RenderPaper(); SendFrame(false); }));
        _sides.Children.Clear();
        // Portrait/landscape does not apply to a custom paper, whose width and height are typed
        // directly.
        _sides.Visibility = _paper == "กำหนดเอง" ? Visibility.Collapsed : Visibility.Visible;
        _sides.Children.Add(Chip("ตั้ง", !_landscape, () => { _landscape = false; RenderPaper(); SendFrame(false); }));
        _sides.Children.Add(Chip("นอน", _landscape, () => { _landscape = true; RenderPaper(); SendFrame(false); }));
        var paper = CurrentPaper();
        // A named paper writes its size into the boxes, so switching to custom starts from that
        // size.
        if (_paper != "กำหนดเอง")
        {
            _width.Text = paper.WidthMm.ToString("0", CultureInfo.InvariantCulture);
            _height.Text = paper.HeightMm.ToString("0", CultureInfo.InvariantCulture);
        }
        // Selects nothing when _scaleValue is not among the listed scales, for example while it is
        // still zero.
        _scale.SelectedItem = _scale.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag! == _scaleValue);
        // Ground size of the frame. For example, a 420 mm wide paper at 1:500 covers 420 × 500 /
        // 1000 = 210.0 m.
        _ground.Text = _scaleValue > 0
            ? $"กรอบบนพื้นที่ {paper.WidthMm * _scaleValue / 1000:N1} × {paper.HeightMm * _scaleValue / 1000:N1} ม."
            : "";
    }

    private UIElement MakePart()
    {
        var side = new StackPanel();
        side.Children.Add(Muted("เส้นเขต (Detail Line LORRIVAN_เขตที่ดิน) · หมุด (LORRIVAN_SitePin) · กรอบกระดาษ สร้างเสมอ"));
        foreach (var box in new[] { _areaSides, _pinNames, _north, _table, _picture })
            side.Children.Add(box);
        return side;
    }

    /// <summary>
    /// Generate is enabled only when a scale value, a frame centre and a nonzero scale all exist.
    /// When not ready and some pins exist, the previous status text is left as it is.
    /// </summary>
    private void UpdateGenerate()
    {
        var ready = MetresPerPixel() is not null && _frameCentre is not null && _scaleValue > 0;
        _generate.IsEnabled = ready;
        if (ready)
            Say($"พร้อมสร้าง: {_pins.Count} หมุด · {SitePlanText.AreaOnScreen(DeedM2()!.Value)} · {_paper} 1:{_scaleValue:N0}");
        else if (_pins.Count == 0)
            Say("เริ่มจากคลิกหมุดแรกบนรูปด้านขวา");
    }

    /// <summary>
    /// Every value is checked again here, so a click with missing data returns without a result.
    /// </summary>
    private void Generate()
    {
        if (MetresPerPixel() is not { } mpp || _frameCentre is not { } centre || DeedM2() is not { } m2) return;
        // Arrays are copied so the result does not change if the lists change later. The front
        // line is included only when it has exactly two points.
        _result = new SiteImportInput(_widthPx, _heightPx, _pins.ToArray(), _names.ToArray(), m2, CurrentPaper(), _scaleValue, centre,
            new SiteLabels(_areaSides.IsChecked == true, _pinNames.IsChecked == true, _north.IsChecked == true, _table.IsChecked == true), _picture.IsChecked == true,
            _front is { Count: 2 } fr ? fr.ToArray() : null);
        // Setting DialogResult closes the dialog; _result is assigned before it so that Show sees
        // it.
        _glass.Window.DialogResult = true;
    }

    /// <summary>
    /// Starts WebView2, writes the page into its own folder and serves that folder over the virtual host.
    /// </summary>
    private async Task StartPage()
    {
        try
        {
            // Creates the WebView2 core using the shared environment from WebSession.
            await _web.EnsureCoreWebView2Async(await WebSession.EnvironmentAsync());
            var core = _web.CoreWebView2;
            // The page folder sits beside WebSession's data folder, one level up.
            var folder = Path.Combine(WebSession.DataFolder, "..", "deed-page");
            Directory.CreateDirectory(folder);
            _pageFolder = Path.GetFullPath(folder);
            // index.html is rewritten on every open, so the page always matches the Page constant.
            File.WriteAllText(Path.Combine(folder, "index.html"), Page);
            core.SetVirtualHostNameToFolderMapping(Host, Path.GetFullPath(folder), CoreWebView2HostResourceAccessKind.Allow);
            core.Settings.AreDefaultContextMenusEnabled = false;
            // The subscription comes before Navigate, so the page's ready message cannot be
            // missed.
            core.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);
            core.Navigate("https://obtalix-deed.local/index.html");
        }
        catch (Exception ex)
        {
            // If startup fails, the page never reports ready, so Post stays a no-op and the user
            // only sees the error in the status line.
            Log.Error(ex, "Deed import: WebView2 did not start");
            Say("เปิดรูปไม่ได้: " + ex.Message, true);
        }
    }

    private void OnMessage(string json)
    {
        // Every page message is a JSON object whose "type" field selects the branch below. An
        // unknown type, or a guarded case whose condition fails, falls through and does nothing.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            // Posting works only from here on, so the picture, pins and frame are all sent now.
            case "ready":
                _ready = true;
                ShowImage();
                SendPins();
                Calibrate(false);
                UpdateGenerate();
                break;
            // Once the plot is closed, clicks add nothing. Pins can then change only by dragging,
            // or by undo reopening the plot.
            case "click" when _closed:
                Say("ปิดกรอบแล้ว — ลากหมุดเพื่อแก้ หรือ ↶ ย้อนกลับ เพื่อคลิกใหม่");
                break;
            case "click":
                var pin = new Pt(root.GetProperty("x").GetDouble(), root.GetProperty("y").GetDouble());
                // One snapshot covers both outcomes below, so a single undo reverses either
                // closing or adding.
                Remember();
                // The page sets first only for a click on pin 0. With three or more pins that
                // closes the plot. With fewer, the click falls through and adds a new pin at the
                // first pin's own position.
                if (root.GetProperty("first").GetBoolean() && _pins.Count >= 3)
                {
                    _closed = true;
                    PinsChanged();
                }
                else
                {
                    _pins.Add(pin);
                    _names.Add("");
                    PinsChanged();
                }
                break;
            // A drag index outside the current pins is ignored, which guards against a message for
            // a pin that no longer exists.
            case "drag" when root.GetProperty("i").GetInt32() is var index && index >= 0 && index < _pins.Count:
                Remember();
                _pins[index] = new Pt(root.GetProperty("x").GetDouble(), root.GetProperty("y").GetDouble());
                PinsChanged();
                break;
            case "front":
                Remember();
                List<Pt> f =
                [
                    new Pt(root.GetProperty("x1").GetDouble(), root.GetProperty("y1").GetDouble()),
                    new Pt(root.GetProperty("x2").GetDouble(), root.GetProperty("y2").GetDouble()),
                ];
                // with a closed plot the arrow first points away from its centre
                _front = _pins.Count < 3 ? f
                    : SiteImport.FacingAway(f, SiteGeometry.Centre(_pins.Select((p, i) => new SitePin(i.ToString(), "", p)).ToList())).ToList();
                PinsChanged();
                break;
            // Flip messages are ignored when no front line exists.
            case "flip" when _front is { Count: 2 }:
                Remember();
                _front = SiteImport.Flip(_front).ToList();
                PinsChanged();
                break;
            case "undo": Step(_back, _forward); break;
            case "redo": Step(_forward, _back); break;
            // Moving the frame pushes no snapshot, so undo does not move it back. The page has
            // already redrawn the frame, so nothing is sent.
            case "move":
                _frameCentre = new Pt(root.GetProperty("x").GetDouble(), root.GetProperty("y").GetDouble());
                break;
            case "resize" when MetresPerPixel() is { } mpp:
                // The page sends the dragged width in pixels, widened where needed to keep the
                // frame's aspect ratio; mpp turns it into metres.
                var width = root.GetProperty("w").GetDouble() * mpp;
                // next size up the scale ladder: the frame overflows the page rather than shrinking past it
                var exact = width * 1000 / CurrentPaper().WidthMm;
                // The first listed scale at or above the exact value is taken, with a tiny
                // tolerance so an exact match survives rounding. The largest scale is used when
                // none is big enough.
                _scaleValue = SitePlanDraw.Scales.FirstOrDefault(s => s >= exact - 1e-6, SitePlanDraw.Scales[^1]);
                RenderPaper();
                SendFrame(false);
                break;
        }
    }

    private void SendPins()
    {
        // Blank names are sent as the default label with a 1-based number, and other names are
        // trimmed. This assumes _names and _pins have the same count.
        var pins = _pins.Select((p, i) => new
        {
            x = p.X,
            y = p.Y,
            name = string.IsNullOrWhiteSpace(_names[i]) ? $"หมุด {i + 1}" : _names[i].Trim(),
        }).ToList();
        // The page enables or disables its undo and redo buttons from the two counts.
        Post(new
        {
            cmd = "pins",
            pins,
            closed = _closed,
            front = _front is { Count: 2 } fr ? new[] { new { x = fr[0].X, y = fr[0].Y }, new { x = fr[1].X, y = fr[1].Y } } : null,
            canUndo = _back.Count > 0,
            canRedo = _forward.Count > 0,
        });
    }

    private void SendFrame(bool fit)
    {
        // Without calibration, a centre and a scale there is no frame to draw, so nothing is sent.
        // Calibrate is what hides the frame in that case.
        if (MetresPerPixel() is not { } mpp || _frameCentre is not { } centre || _scaleValue == 0) return;
        var paper = CurrentPaper();
        // FramePixels gives the paper's size on the ground in picture pixels, which the page uses
        // to draw the rectangle.
        var (w, h) = SiteImport.FramePixels(mpp, paper, _scaleValue);
        Post(new
        {
            cmd = "frame",
            show = true,
            x = centre.X,
            y = centre.Y,
            w,
            h,
            mw = paper.WidthMm * _scaleValue / 1000,
            mh = paper.HeightMm * _scaleValue / 1000,
            fit,
        });
    }

    /// <summary>
    /// The anonymous object's lowercase property names are the field names the page script reads.
    /// </summary>
    private void Post(object message)
    {
        if (!_ready) return;
        // The null-conditional call covers a core that was never created.
        _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    private void Say(string text, bool problem = false)
    {
        _status.Text = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
    }

    /// <summary>
    /// A titled block with 18 of space below, used for each panel section.
    /// </summary>
    private static UIElement Section(string title, UIElement body)
    {
        var section = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        section.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 8) });
        section.Children.Add(body);
        return section;
    }

    /// <summary>
    /// A negative left means a stacked note with top spacing. Any other value makes an inline label
    /// with that left margin.
    /// </summary>
    private static TextBlock Muted(string text, double left = -1) => new()
    {
        Text = text,
        FontSize = 11.5,
        Foreground = Arctic.Brush("Muted"),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = left < 0 ? new Thickness(0, 6, 0, 0) : new Thickness(left, 0, 6, 0),
    };

    private static TextBox Box(double width) => new()
    {
        Width = width,
        Height = 30,
        VerticalContentAlignment = VerticalAlignment.Center,
        Padding = new Thickness(6, 0, 6, 0),
    };

    private static CheckBox Tick(string text) => new()
    {
        Content = text,
        IsChecked = true,
        Margin = new Thickness(0, 3, 0, 3),
    };

    /// <summary>
    /// on picks the primary style so the selected chip stands out. IsDefault is cleared so these
    /// chips do not act as the dialog's default button.
    /// </summary>
    private static Button Chip(string text, bool on, Action click)
    {
        var button = on ? GlassWindow.PrimaryButton(text) : GlassWindow.SecondaryButton(text, false);
        button.MinWidth = 0;
        button.Height = 30;
        button.Padding = new Thickness(12, 0, 12, 0);
        button.Margin = new Thickness(0, 0, 6, 0);
        button.IsDefault = false;
        button.Click += (_, _) => click();
        return button;
    }
}
