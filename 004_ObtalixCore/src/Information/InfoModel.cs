using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obtalix.Core.Information;

/// <summary>ค่าที่จะเขียนกลับ — Key คือ key ของช่อง</summary>
public sealed record InfoChange(string Key, InfoScope Scope, InfoKind Kind, string Old, string New);

/// <summary>คำสั่งบันทึก — element ที่ผู้ใช้คลิก พร้อม Type ของมัน</summary>
public sealed record InfoSaveRequest(long ElementId, long TypeId, IReadOnlyList<InfoChange> Changes);

/// <summary>
/// ของที่ผู้ใช้กำลังพิมพ์ — ยังไม่ใช่ <see cref="InfoField"/> จน "เสร็จ"
///
/// เก็บเฉพาะช่องที่เปลี่ยน ไม่ใช่สำเนาทั้งการ์ด
/// </summary>
public sealed class InfoDraft
{
    /// <summary>
    /// Holds only fields whose typed value differs from the field's EditValue; an empty map means
    /// nothing to save.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public InfoDraft(InfoCard card)
    {
        Card = card;
    }

    public InfoCard Card { get; }

    /// <summary>ข้อความที่ควรขึ้นในกล่อง — ของที่แก้ ถ้าแก้แล้ว ไม่งั้นค่าจริง</summary>
    public string ValueOf(string key) =>
        _values.TryGetValue(key, out var value) ? value : Field(key).EditValue;

    /// <summary>ช่องที่แก้ในป้ายได้ ตามลำดับของ <see cref="InfoCatalog.EditableKeys"/></summary>
    public IReadOnlyList<InfoField> Editable =>
        InfoCatalog.EditableKeys
            .Select(key => Card.Fields.FirstOrDefault(f => f.Key == key))
            .OfType<InfoField>()
            .ToList();

    /// <summary>
    /// เก็บค่าที่พิมพ์ — จะเขียนจริงเมื่อบันทึกเท่านั้น
    ///
    /// ปฏิเสธ key ที่แก้ในป้ายไม่ได้ และช่องที่อ่านอย่างเดียว
    /// ค่าที่เท่าค่าเดิมล้างการแก้ของช่องนั้นออก
    /// </summary>
    public void Set(string key, string value)
    {
        // Looked up first so an unknown key throws ArgumentException before the editability checks
        // run.
        var field = Field(key);
        if (!InfoCatalog.EditableKeys.Contains(key))
        {
            throw new InvalidOperationException(field.Label + " แก้ในป้ายไม่ได้ — แก้ใน Properties ของ Revit");
        }
        if (!field.Editable)
        {
            throw new InvalidOperationException(key + " แก้ไม่ได้: " + field.ReadOnlyReason);
        }
        // Typing the original value back removes the entry, so IsDirty and Changes drop that field
        // instead of saving a no-op.
        if (value == field.EditValue)
        {
            _values.Remove(key);
            return;
        }
        _values[key] = value;
    }

    /// <summary>
    /// Follows the order of Card.Fields, not the order the user typed in; Old is the field's
    /// EditValue.
    /// </summary>
    public IReadOnlyList<InfoChange> Changes => Card.Fields
        .Where(f => _values.ContainsKey(f.Key))
        .Select(f => new InfoChange(f.Key, f.Scope, f.Kind, f.EditValue, _values[f.Key]))
        .ToList();

    public bool IsDirty => _values.Count > 0;

    /// <summary>แก้แล้วกระทบทั้งกลุ่ม — UI ต้องบอกว่า ไม่งั้นผู้ใช้ไม่รู้ว่าแตะของคนอื่น</summary>
    public bool ChangesType => Changes.Any(c => c.Scope == InfoScope.Type);

    /// <summary>
    /// เปิด save ให้เมื่อ แก้แล้วอย่างน้อยหนึ่งช่อง และทุกช่องผ่าน <see cref="ProblemOf"/>
    /// </summary>
    public bool CanSave => IsDirty && Card.Fields.All(f => ProblemOf(f.Key) is null);

    /// <summary>
    /// ค่าที่แก้แล้วผิดยังไง — null ถ้าใช้ได้หรือยังไม่ได้แก้
    ///
    /// ชื่อ Type ว่างไม่ได้
    /// </summary>
    public string? ProblemOf(string key)
    {
        if (!_values.TryGetValue(key, out var value))
        {
            return null;
        }
        // Only TypeName is checked; any other edited key always passes, including an empty value.
        if (key == "TypeName" && string.IsNullOrWhiteSpace(value))
        {
            return "ต้องมีชื่อ Type";
        }
        return null;
    }

    public InfoSaveRequest Request()
    {
        // Throws when nothing was edited as well as when a value fails ProblemOf.
        if (!CanSave)
        {
            throw new InvalidOperationException("ยังมีค่าที่บันทึกไม่ได้");
        }
        return new InfoSaveRequest(Card.ElementId, Card.TypeId, Changes);
    }

    /// <summary>
    /// ตัวเลข → ระยะเป็น mm — null ถ้าอ่านไม่ได้
    /// </summary>
    public static double? ParseMillimetres(string text)
    {
        // Commas are stripped as thousands separators under invariant culture, so "1,200.5" reads
        // as 1200.5; NaN and infinity are refused.
        if (!double.TryParse(
                text.Replace(",", string.Empty, StringComparison.Ordinal).Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || double.IsNaN(value) || double.IsInfinity(value))
        {
            return null;
        }
        return value;
    }

    /// <summary>ช่องของ key — ไม่มีก็ throw</summary>
    private InfoField Field(string key) =>
        Card.Fields.FirstOrDefault(f => f.Key == key)
        ?? throw new ArgumentException("ไม่มีช่อง " + key, nameof(key));
}

/// <summary>
/// ผลการตัดสินใจของป้าย — <see cref="ElementId"/> มีค่าเฉพาะเมื่อ <see cref="TagAction.Show"/>
/// </summary>
public sealed record TagDecision(TagAction Action, long? ElementId = null);

/// <summary>
/// Outcome depends only on the arguments given, so callers pass the live selection each time.
/// </summary>
public static class InfoSelection
{
    /// <summary>
    /// ตัดสินใจแบบไหน — ตัดสินด้วย selection *ปัจจุบัน* เสมอ
    /// <para>
    /// <paramref name="current"/> คือ element ของการ์ดที่แปะอยู่ — null ถ้าไม่มี
    /// </para>
    /// </summary>
    public static TagDecision Decide(bool dirty, long? current, IReadOnlyList<long> selected)
    {
        // While edits are unsaved the card is never hidden or replaced, whatever is selected.
        if (dirty)
        {
            // มีของที่ยังไม่บันทึก: เลือก element เดิมของการ์ด = กลับมาแก้ต่อ
            // อย่างอื่นทั้งหมด = ค้างการ์ดไว้
            if (selected.Count == 1 && selected[0] == current)
            {
                return new TagDecision(TagAction.Resume);
            }
            return new TagDecision(TagAction.Keep);
        }
        // With no pending edits: nothing selected hides, one element shows it, several clear the
        // card.
        return selected.Count switch
        {
            0 => new TagDecision(TagAction.Hide),
            1 => new TagDecision(TagAction.Show, selected[0]),
            _ => new TagDecision(TagAction.Clear),
        };
    }
}
