/*
 * Splits items into categories, and each category into groups of element ids that share one value
 * of the chosen field. Build and Skipped both first narrow the items by scope. Build keeps the
 * items that have a non-null value, and Skipped counts the ones left out, so together they cover
 * every item in scope. Categories listed in First come first, in that order. Empty-value groups
 * get a placeholder label from Label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtalix.Core.Naming;

namespace Obtalix.Core.Colorizer
{
    /// <summary>กลุ่มตัวอย่างที่แต่ละกลุ่มเก็บ id แทน</summary>
    public sealed record ColorizeGroup(string CategoryKey, string Value, IReadOnlyList<string> ElementIds)
    {
        /// <summary>มาจากหมวดไหน</summary>
        public string CategoryKey { get; init; } = CategoryKey;

        /// <summary>ค่าของกลุ่ม</summary>
        public string Value { get; init; } = Value;

        /// <summary>รายการในกลุ่ม – id เท่านั้น ไม่เก็บ Element จริง</summary>
        public IReadOnlyList<string> ElementIds { get; init; } = ElementIds;

        /// <summary>
        /// Joins category and value into one key: "OST_Walls" and "W1" give "OST_Walls|W1".
        /// </summary>
        public string Key => CategoryKey + "|" + Value;

        /// <summary>
        /// An empty string marks the group of items whose field value is blank, which Label shows
        /// as a placeholder.
        /// </summary>
        public bool IsEmpty => Value.Length == 0;
        public int Count => ElementIds.Count;
    }

    /// <summary>หมวดในกลุ่ม</summary>
    public sealed record ColorizeCategory(string Key, string Name, IReadOnlyList<ColorizeGroup> Groups)
    {
        public string Key { get; init; } = Key;
        public string Name { get; init; } = Name;
        public IReadOnlyList<ColorizeGroup> Groups { get; init; } = Groups;

        public int Count => Groups.Sum(group => group.Count);
    }

    /// <summary>จัดรายการเป็นกลุ่มก่อนกำหนดสี 2E-2a</summary>
    public static class ColorizeGroups
    {
        /// <summary>หมวดที่เรียงขึ้นก่อน Structural นำหน้า Architecture</summary>
        static readonly string[] First =
        {
            "OST_StructuralColumns", "OST_Columns",
            "OST_StructuralFraming", "OST_Floors",
            "OST_Walls", "OST_StructuralFoundation",
            "OST_Doors", "OST_Windows",
            "OST_Roofs", "OST_Ceilings", "OST_Stairs",
            "OST_GenericModel",
        };

        public static IReadOnlyList<ColorizeCategory> Build(IEnumerable<ColorizeItem> items,
                                                            ColorizeScope scope, string field)
        {
            // Items whose value is null are dropped here and counted by Skipped instead. A
            // category takes its name from its first item, so if one key carries several names,
            // the first one is used. A category not in First gets int.MaxValue, so it follows all
            // listed ones and is ordered by name. For example, OST_Walls (4) comes before
            // OST_Doors (6).
            return InScope(items, scope)
                .Select(item => (Item: item, Value: item.Value(field)))
                .Where(x => x.Value != null)
                .GroupBy(x => x.Item.CategoryKey, System.StringComparer.Ordinal)
                .Select(category => new ColorizeCategory(
                    category.Key,
                    category.First().Item.CategoryName,
                    category
                        // กลุ่มค่าว่างอยู่หลังสุดเสมอ
                        .GroupBy(x => x.Value, System.StringComparer.Ordinal)
                        .OrderBy(group => group.Key.Length == 0)
                        .ThenBy(group => group.Key, NaturalOrder.Instance)
                        .Select(group => new ColorizeGroup(
                            category.Key,
                            group.Key,
                            group.Select(x => x.Item.ElementGlobalId).ToList()))
                        .ToList()))
                // หมวดที่ลำดับเท่ากันเรียงตามชื่อ
                .OrderBy(c => { int i = Array.IndexOf(First, c.Key); return i < 0 ? int.MaxValue : i; })
                .ThenBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static int Skipped(IEnumerable<ColorizeItem> items,
                                  ColorizeScope scope, string field)
        {
            // Uses the same scope filter and null test as Build, so it counts exactly the items
            // that Build leaves out.
            return InScope(items, scope).Count(item => item.Value(field) == null);
        }

        public static string Label(ColorizeGroup group, string field)
        {
            // For an empty group, the field's display name from NameOf goes inside parentheses, so
            // field "p:Fire Rating" gives a label that begins "(Fire Rating".
            return group.IsEmpty
                ? "(" + ColorizeFields.NameOf(field) + " ว่าง)"
                : group.Value;
        }

        static IEnumerable<ColorizeItem> InScope(IEnumerable<ColorizeItem> items, ColorizeScope scope)
        {
            // Only SelectedElements filters; every other scope value passes all items through.
            return scope == ColorizeScope.SelectedElements ? items.Where(item => item.Selected) : items;
        }
    }
}
