/*
 * Holds the state and public surface of a footing-template rebar window built on a BarWorkbench:
 * the file's bar types, the selected footing groups, the unmatched count, the office-saved
 * template Ids and the per-group choices. Callers push data in through SetBars and SetGroups and
 * read Choices and Override back. User actions come out as events, some forwarded from the
 * workbench. A signature string in _shape lets SetGroups skip rebuilding the panels when nothing
 * it depends on has changed.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

public sealed partial class FootingTemplateBar
{
    /// <summary>
    /// ToString returns the label alone, replacing the record's generated text.
    /// </summary>
    private sealed record RuleItem(FtRule Rule, string Display)
    {
        public override string ToString() => Display;
    }

    private readonly BarWorkbench _wb;
    private static readonly Color Line = Color.FromRgb(215, 224, 234);
    /// <summary>
    /// Colour override starts switched on.
    /// </summary>
    private bool _override = true;
    // ไล่สีตาม "ตำแหน่ง": เหล็กหลัก (เมน) ไล่สี ฟ้า→เขียว→ม่วง→ฟ้าอ่อน · เหล็กรัด (ปลอก) สีเดียวทั้งชุด
    private static readonly Color[] MainInks = [
        Color.FromRgb(27, 94, 166), Color.FromRgb(46, 158, 91),
        Color.FromRgb(142, 68, 173), Color.FromRgb(23, 156, 176)];
    /// <summary>
    /// Every ring set uses this single colour.
    /// </summary>
    private static readonly Color TieInk = Color.FromRgb(217, 138, 43);
    private static readonly RuleItem[] Rules = [
        new(FtRule.Single, "Single"),
        new(FtRule.FixedNumber, "Fixed Number"),
        new(FtRule.MaximumSpacing, "Maximum Spacing")];

    public event Action? Create;
    public event Action? ChoicesChanged;
    public event Action<FtGroup>? SaveOffice;
    public event Action<string>? ResetOffice;
    public event Action? Closed;
    public event Action? OverrideChanged;
    public bool Override => _override;

    /// <summary>
    /// Rings get TieInk. Other sets take their index among the main sets, cycled over the four main
    /// colours, so the fifth main (index 4) reuses the first colour, and a role not found (-1) also
    /// gets the first.
    /// </summary>
    public static Color Ink(IReadOnlyList<FtSet> sets, FtSet set)
    {
        if (set.Kind == FtKind.Ring) return TieInk;
        var mains = sets.Where(FootingTemplateGroups.IsMain).ToList();
        var shade = mains.FindIndex(s => s.Role == set.Role);  // ไม่เจอ = -1 = สีฐาน
        return MainInks[Math.Max(0, shade) % MainInks.Length];
    }

    /// <summary>ฐาน → เทมเพลตที่เลือก แบบไหนเลือกเหล็ก/ระยะ<b>ของตัวเอง</b></summary>
    public IReadOnlyDictionary<string, FtGroupChoice> Choices => _choices;
    public bool IsClosed => _wb.IsClosed;
    public BarWorkbench Workbench => _wb;

    private readonly Dictionary<string, FtGroupChoice> _choices = [];
    private IReadOnlyList<FtBar> _bars;
    private IReadOnlyList<FtGroup> _groups = [];
    private int _unmatched;
    private IReadOnlyCollection<string> _office = [];
    private string? _shape;
    private Popup? _choicesPopup;

    /// <summary>
    /// The constructor ends with Fill, so the window opens with the empty-selection note already
    /// shown.
    /// </summary>
    public FootingTemplateBar(IReadOnlyList<FtBar> bars, nint owner)
    {
        _bars = bars;
        _wb = new("Footing Rebar", "เหล็กเสริมฐานราก (เทมเพลต)", "FootingRebarBar",
            "เลือกฐาน",
            "คลิกฐานรากในวิวทีละฐาน · ลากกรอบ = ทุกฐานในกรอบ (ลากทั้งชั้นได้) · คลิกฐานที่เลือกแล้ว = เอาออก · Finish = จบการเลือก แล้วเห็นเฉพาะฐานที่เลือก โปร่งแสง",
            "ยังไม่ได้เลือกฐาน", owner, 1340)
        {
            CreateTip = "สร้างเหล็กตามเทมเพลตในทุกฐานที่เลือก (เหล็กจากเทมเพลตเดิมในฐาน = แทนที่ · เหล็กที่วางเองคงไว้) — Ctrl+Z ย้อนได้ทั้งชุด",
        };
        _wb.HideSection();
        _wb.SetHead("เทมเพลตเหล็กฐานราก", "ยังไม่ได้เลือกฐาน");
        _wb.Create += () => Create?.Invoke();
        _wb.Closed += () => Closed?.Invoke();
        Fill();
    }

    public void Show() => _wb.Show();
    public void Activate() => _wb.Activate();
    public void Close() => _wb.Close();
    public void SetCount(int ready) => _wb.SetCount(ready);
    public void SetStatus(string text, bool problem = false) => _wb.SetStatus(text, problem);

    /// <summary>
    /// Always rebuilds, and clears _shape so the next SetGroups call also rebuilds.
    /// </summary>
    public void SetBars(IReadOnlyList<FtBar> bars)
    {
        _bars = bars;
        _shape = null;
        Fill();
    }

    public void SetGroups(IReadOnlyList<FtGroup> groups, int unmatched, IReadOnlyCollection<string> office)
    {
        _groups = groups;
        _unmatched = unmatched;
        _office = office;
        // The header count is updated on every call, even when the panels are not rebuilt.
        var picked = groups.Sum(group => group.FootingIds.Count);
        _wb.SetHead("เทมเพลตเหล็กฐานราก", picked == 0
            ? "ยังไม่ได้เลือกฐาน"
            : $"{picked} ฐาน · {groups.Count} เทมเพลต");
        // The signature covers each group's template, footing Ids and office flag, plus the
        // unmatched and bar counts, e.g. "F2:12,15:False|0|8".
        var key = string.Join(";", groups.Select(group => $"{group.Template.Id}:{string.Join(",", group.FootingIds)}:{office.Contains(group.Template.Id)}")) + $"|{unmatched}|{_bars.Count}";
        // An unchanged signature keeps the existing cards and whatever the user is editing in
        // them.
        if (key == _shape) return;
        _shape = key;
        Fill();
    }

    /// <summary>เอาการตั้งค่าของฐาน (เทมเพลต/เหล็ก/ระยะ) ออก</summary>
    public void Forget(string key)
    {
        // Clears _shape but does not rebuild; the next SetGroups call rebuilds the panels.
        _choices.Remove(key);
        _shape = null;
    }
}
