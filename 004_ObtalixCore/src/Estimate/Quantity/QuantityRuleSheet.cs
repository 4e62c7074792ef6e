namespace Obtalix.Core.Estimate.Quantity;

/// <summary>Edit the whole rule set in a worksheet, then read it back.
/// One row per rule; import validates by the same
/// <see cref="QuantityRules.Validate"/> rules, and reports
/// what it would not accept rather than failing the whole sheet.</summary>
public static class QuantityRuleSheet
{
    /// <summary>Column widths for the sheet (characters).</summary>
    public static IReadOnlyList<double> Widths { get; } =
        [28, 14, 18, 18, 8, 46, 10, 8];

    private static readonly string[] Header =
    [
        "รหัส", "หมวด", "ชื่อ", "ตัวแปร", "หน่วย", "สูตร", "รวมแบบ", "ใช้",
    ];

    /// <summary>All rules as sheet rows with a Thai header.</summary>
    public static IReadOnlyList<IReadOnlyList<object?>> Rows(
        IReadOnlyList<QuantityRule> rules)
    {
        // The header goes first because Read skips row 0.
        var rows = new List<IReadOnlyList<object?>>
        {
            Header,
        };
        foreach (var rule in rules)
        {
            rows.Add(
            [
                rule.Code,
                Scan.ScanCategories.Of(rule.Category).NameTh,
                rule.Name,
                rule.Variable,
                rule.Unit,
                rule.Formula,
                rule.Aggregate == QuantityAggregate.Average ? "เฉลี่ย" : "รวม",
                rule.IsActive ? "ใช่" : "ไม่",
            ]);
        }
        return rows;
    }

    /// <summary>Read edited rules back. A non-empty code that matches an
    /// existing rule updates it; otherwise the row is a new rule (built-in
    /// variables keep their variable). Anything the engine would reject is
    /// reported and left out — valid rows still import.</summary>
    public static QuantityRuleImport Read(
        IReadOnlyList<IReadOnlyList<string>> table,
        IReadOnlyList<QuantityRule> current)
    {
        var rules = current.ToList();
        var problems = new List<string>();

        for (var line = 1; line < table.Count; line++) // skip the header row
        {
            var row = table[line];
            if (row.All(c => c.Trim().Length == 0))
            {
                continue;
            }
            // Short rows are padded with empty cells, so a row missing its trailing columns still
            // reads.
            string Cell(int i) => i < row.Count ? row[i].Trim() : string.Empty;

            var code = Cell(0);
            // The category must match a Thai name exactly, as written by Rows. Otherwise the row
            // is reported and skipped before any lookup.
            var category = Scan.ScanCategories.All
                .FirstOrDefault(c => c.NameTh == Cell(1));
            if (category == null)
            {
                // The reported row number is 1-based and counts the header, so it matches the
                // worksheet row.
                problems.Add($"แถว {line + 1}: ไม่รู้จักหมวด \"{Cell(1)}\"");
                continue;
            }

            // An empty code also goes through this lookup. It creates a new rule unless some
            // existing rule has an empty code.
            var existing = rules.FindIndex(r => r.Code == code);
            QuantityRule rule;
            if (existing >= 0)
            {
                rule = rules[existing] with
                {
                    Name = Cell(2),
                    Variable = Cell(3).ToUpperInvariant(),
                    Unit = Cell(4),
                    Formula = Cell(5),
                };
            }
            else
            {
                rule = QuantityRules.New(category.Key, Cell(2), Cell(3), Cell(4), Cell(5), rules);
            }
            // Any aggregate text other than "เฉลี่ย" means Sum, and any active text other than
            // "ไม่" means active. So blank or misspelt cells fall back to Sum and active.
            rule = rule with
            {
                Aggregate = Cell(6) == "เฉลี่ย"
                    ? QuantityAggregate.Average
                    : QuantityAggregate.Sum,
                IsActive = Cell(7) != "ไม่",
            };
            // Built-in rules keep their stored variable whatever the sheet says, because formulas
            // in other rules may refer to it by name.
            if (existing >= 0 && rule.BuiltIn)
            {
                rule = rule with { Variable = rules[existing].Variable };
            }

            // Validation runs against the set as it would be with this row applied. The live list
            // is replaced only when the row passes, so a rejected row leaves no trace.
            var next = existing >= 0
                ? rules.Select((r, n) => n == existing ? rule : r).ToList()
                : rules.Append(rule).ToList();
            var fault = QuantityRules.Validate(rule, next);
            if (fault != null)
            {
                problems.Add(
                    $"แถว {line + 1} ({(code.Length > 0 ? code : rule.Name)}): {fault}");
                continue;
            }
            rules = next;
        }

        return new QuantityRuleImport(rules, problems);
    }
}

/// <summary>Result of reading the rule sheet back.</summary>
public sealed record QuantityRuleImport(
    IReadOnlyList<QuantityRule> Rules,
    IReadOnlyList<string> Problems);
