/*
 * Defines the fields that items can be grouped by and reports which of them a set of items
 * actually carries. Fixed fields use the constant keys listed in Basic. Any key that starts with
 * the Other prefix is a parameter, and its display name is the rest of the key. NameOf turns a key
 * into a display name. Available counts keys across items and returns the fixed fields first, in
 * Basic order, then the prefixed parameters sorted by name.
 */
using System.Collections.Generic;
using System.Linq;
using Obtalix.Core.Naming;

namespace Obtalix.Core.Colorizer
{
    /// <summary>ฟิลด์ที่แบ่งได้</summary>
    public static class ColorizeFields
    {
        public const string Family = "Family";
        public const string Type = "Type";
        public const string TypeMark = "TypeMark";
        public const string FamilyType = "FamilyType";
        public const string Level = "Level";
        public const string Mark = "Mark";
        public const string Comments = "Comments";
        public const string AssemblyCode = "AssemblyCode";
        /// <summary>
        /// This is a prefix, not a full key: NameOf and Available treat every key that starts with
        /// it as a parameter and show only the text after it.
        /// </summary>
        public const string Other = "p:";

        /// <summary>รายการแบ่งที่แน่นอน เรียงเป็นลำดับ Family → Type → … (ไม่เรียง A–Z)</summary>
        public static IReadOnlyList<(string Key, string Name)> Basic { get; } = new[]
        {
            (Family, "Family"), (Type, "Type Name"), (TypeMark, "Type Mark"),
            (FamilyType, "Family and Type"), (Level, "Level"),
            (Mark, "Mark"), (Comments, "Comments"), (AssemblyCode, "Assembly Code"),
        };

        /// <summary>ปุ่มลัด</summary>
        public static IReadOnlyList<string> Quick { get; } = new[]
        {
            Family, Type, TypeMark,
        };

        /// <summary>ชื่อแสดงของคีย์ คีย์ที่ไม่รู้จักคืนค่าเดิม</summary>
        public static string NameOf(string key)
        {
            // A prefixed key loses its prefix. For any other key, a miss in Basic yields a default
            // tuple whose Name is null, so the key itself comes back: "TypeMark" gives "Type Mark"
            // and "Foo" gives "Foo".
            return key.StartsWith(Other, System.StringComparison.Ordinal)
                ? key.Substring(Other.Length)
                : Basic.FirstOrDefault(b => b.Key == key).Name ?? key;
        }

        /// <summary>รายการที่ตัวอย่างนี้มีจริง พารามิเตอร์ที่เก็บในชื่อแสดงขึ้นท้าย</summary>
        public static IReadOnlyList<ColorizeField> Available(IEnumerable<ColorizeItem> items)
        {
            var counts = new Dictionary<string, int>(System.StringComparer.Ordinal);
            // Each count is the number of items whose Values contain that key.
            foreach (var item in items)
                foreach (var key in item.Values.Keys)
                    counts[key] = counts.GetValueOrDefault(key) + 1;

            var basic = Basic
                .Where(b => counts.ContainsKey(b.Key))
                .Select(b => new ColorizeField(b.Key, b.Name, true, counts[b.Key]));
            // Keys that are neither in Basic nor prefixed are dropped here.
            var parameters = counts.Keys
                .Where(k => k.StartsWith(Other, System.StringComparison.Ordinal))
                .Select(k => new ColorizeField(k, NameOf(k), false, counts[k]))
                .OrderBy(f => f.Name, System.StringComparer.CurrentCultureIgnoreCase);

            var fields = new List<ColorizeField>();
            fields.AddRange(basic);
            fields.AddRange(parameters);
            return new System.Collections.ObjectModel.ReadOnlyCollection<ColorizeField>(fields);
        }
    }
}
