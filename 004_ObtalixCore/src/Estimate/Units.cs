/*
 * Maps the many Thai and English spellings of a unit to one of m, m², m³ or kg, and maps those
 * four to Thai abbreviations for display. Before matching, Collapse lowercases the text, removes
 * spaces and strips a trailing parenthesized part. For example, "ตร. ม. (พื้น)" becomes "ตร.ม.",
 * which maps to "m²".
 */
using System.Text.RegularExpressions;

namespace Obtalix.Core.Estimate;

/// <summary>หน่วยผลิตภัณฑ์ มาตรฐานเดียวทั้งระบบ: m m² m³ kg</summary>
public static partial class Units
{
    /// <summary>หน่วยแบบไทยสำหรับแสดง</summary>
    public static string Thai(string unit) => Normalize(unit) switch
    {
        "m" => "ม.",
        "m²" => "ตร.ม.",
        "m³" => "ลบ.ม.",
        "kg" => "กก.",
        var u => u,
    };

    /// <summary>หน่วยที่เขียนได้หลายแบบ ทั้งไทยและอังกฤษ ให้เป็นมาตรฐานเดียว</summary>
    public static string Normalize(string unit) => Collapse(unit) switch
    {
        "" => "",
        "m3" or "m³" or "ลบ.ม." or "cu.m." or "ลบ.ม" or "cu.m"
            or "ลูกบาศก์เมตร" or "คิว" => "m³",
        "m2" or "m²" or "ตร.ม." or "sq.m." or "ตร.ม" or "sq.m"
            or "ตารางเมตร" => "m²",
        "kg" or "กก" or "kg." or "กก." or "กิโลกรัม" => "kg",
        "m." or "ม." or "เมตร" or "m" or "ม" => "m",
        _ => unit.Trim(),
    };

    /// <summary>
    /// Lowercasing comes before matching, so "KG" and "Kg" both give kg.
    /// </summary>
    private static string Collapse(string unit) =>
        Paren().Replace(unit.Trim().ToLowerInvariant().Replace(" ", ""), "");

    /// <summary>วงเล็บท้ายหน่วย</summary>
    [GeneratedRegex(@"\(.*\)$")]
    private static partial Regex Paren();
}
