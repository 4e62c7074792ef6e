namespace Obtalix.Core.Estimate.Quantity;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The quantity table: one row per type, one column per quantity label
/// across every category, with the category, family and type names beside
/// the numbers so nothing has to be matched by order.
///
/// A type that did not measure a column leaves it empty rather than zero;
/// zero is an answer and empty is "asked and unknown".
/// </summary>
public static class QuantitySheet
{
    /// <summary>
    /// One row per type -- header first. Quantity cells are numbers
    /// rounded to 3 decimals.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<object>> Rows(
        IReadOnlyList<QuantityCategory> categories)
    {
        // Columns are merged by label across categories in order of first appearance, so equal
        // labels from different categories share one column.
        var columns = new List<string>();
        foreach (QuantityRule rule in categories.SelectMany(c => c.Rules))
        {
            if (!columns.Contains(rule.Label))
                columns.Add(rule.Label);
        }

        var rows = new List<IReadOnlyList<object>>
        {
            // Family and Type stay separate columns rather than one joined
            // "Family : Type" string.
            new object[] { "หมวด", "Family", "Type", "จำนวน" }.Concat(columns).ToList(),
        };
        foreach (QuantityCategory category in categories)
        {
            foreach (QuantityTypeRow type in category.Types)
            {
                // Cells with no value stay null, so the sheet shows an empty cell and not 0.
                var cells = new object[4 + columns.Count];
                cells[0] = category.Category.NameTh;
                cells[1] = type.FamilyName;
                cells[2] = type.TypeName;
                cells[3] = type.Count;
                // Type.Values lines up with category.Rules because both come from the same active
                // rules. Two rules in one category with the same label write to the same cell, and
                // the later one wins.
                for (int i = 0; i < category.Rules.Count; i++)
                {
                    double? raw = type.Values[i];
                    if (raw is not null)
                    {
                        double value = raw.GetValueOrDefault();
                        // The quantity travels as a number rounded to 3
                        // decimals; rounding as decimal avoids the binary
                        // excess digits a rounded double would carry.
                        cells[4 + columns.IndexOf(category.Rules[i].Label)]
                            = Math.Round((decimal)value, 3,
                                MidpointRounding.AwayFromZero);
                    }
                }
                rows.Add(cells);
            }
        }

        return rows;
    }

    /// <summary>
    /// Column widths matching <see cref="Rows"/>'s layout.
    /// </summary>
    public static IReadOnlyList<double> Widths(int columns) => new[]
    {
        14d, 26d, 34d, 9d,
    }.Concat(Enumerable.Repeat(14d, Math.Max(0, columns - 4))).ToList();
}
