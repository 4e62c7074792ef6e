using System.Globalization;
using System.Text.RegularExpressions;

namespace Obtalix.Core.Sheets;

/// <summary>
/// Reads sheet numbers into their parts and plans renumbering: each group of sheets sharing a
/// prefix counts up in board order, locked sheets keep their numbers.
/// </summary>
public static class SheetNumbering
{
    private static readonly Regex Trailing = new(@"^(?<prefix>.*?)(?<separator>[-._ ]?)(?<digits>\d+)$", RegexOptions.CultureInvariant);

    /// <summary>"000.A-01" gives prefix "000.A", separator "-", 2 digits, value 1; a number with no trailing digits is all prefix, with no value.</summary>
    public static SnParts Parse(string number)
    {
        var text = (number ?? "").Trim();
        var match = Trailing.Match(text);
        if (!match.Success)
            return new SnParts(text, "", 0, null);
        var digits = match.Groups["digits"].Value;
        int? value = int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null;
        return new SnParts(match.Groups["prefix"].Value, match.Groups["separator"].Value, digits.Length, value);
    }

    /// <summary>
    /// The sheets grouped by prefix and separator, in the order the groups first appear; each
    /// group starts at its lowest number and counts by one. Sheets whose number has no trailing
    /// digits are in no group and keep their numbers.
    /// </summary>
    public static IReadOnlyList<SnGroup> Groups(IEnumerable<SnSheet> sheets)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        return sheets
            .Select(sheet => (sheet, parts: Parse(sheet.Number)))
            .Where(p => p.parts.Value is not null)
            .GroupBy(p => (Prefix: p.parts.Prefix.ToUpperInvariant(), p.parts.Separator))
            .Select(g => new SnGroup(
                g.First().parts.Prefix,
                g.Key.Separator,
                g.Max(p => p.parts.Digits),
                g.Min(p => p.parts.Value!.Value),
                1,
                g.Select(p => p.sheet.Id).ToList()))
            .ToList();
    }

    /// <summary>
    /// Numbers each group's sheets in its order from its start; every other sheet keeps its
    /// number. The order is that of <paramref name="sheets"/>.
    /// </summary>
    public static SnPlan Plan(IReadOnlyList<SnGroup> groups, IReadOnlyList<SnSheet> sheets)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(sheets);
        var numbers = sheets.ToDictionary(sheet => sheet.Id, sheet => sheet.Number, StringComparer.Ordinal);
        foreach (var group in groups)
        {
            var format = group.Format;
            var step = Math.Max(1, group.Step);
            for (var i = 0; i < group.Sheets.Count; i++)
                if (numbers.ContainsKey(group.Sheets[i]))
                    numbers[group.Sheets[i]] = format.Format(format.Start + i * step);
        }
        return Build(sheets, numbers);
    }

    /// <summary>
    /// Numbers the picked sheets, in list order, as prefix + counter + suffix from
    /// <paramref name="start"/> (its leading zeros set the width), passing over numbers other
    /// sheets already hold; those passed over come back as Nearby.
    /// </summary>
    public static (SnPlan? Plan, IReadOnlyList<string> Nearby, string? Problem) Run(
        IReadOnlyList<SnSheet> sheets, IReadOnlyCollection<string> picked, string prefix, string start, string suffix)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(picked);
        var chosen = picked.ToHashSet(StringComparer.Ordinal);
        var renumbered = sheets.Where(sheet => chosen.Contains(sheet.Id)).ToList();
        if (renumbered.Count == 0)
            return (null, [], "ยังไม่ได้เลือกแผ่นงาน — เลือกแผ่นงานก่อน");
        var first = (start ?? "").Trim();
        if (!int.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out var next))
            return (null, [], "เลขเริ่มต้องเป็นตัวเลข");

        var width = first.Length;
        var taken = sheets.Where(sheet => !chosen.Contains(sheet.Id))
            .Select(sheet => sheet.Number).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var numbers = sheets.ToDictionary(sheet => sheet.Id, sheet => sheet.Number, StringComparer.Ordinal);
        var nearby = new List<string>();
        foreach (var sheet in renumbered)
        {
            string number;
            while (taken.Contains(number = prefix + next.ToString(new string('0', width), CultureInfo.InvariantCulture) + suffix))
            {
                nearby.Add(number);
                next++;
            }
            numbers[sheet.Id] = number;
            next++;
        }
        return (Build(sheets, numbers), nearby, null);
    }

    /// <summary>
    /// The plan for these new numbers. A sheet number must stay unique at every moment, so each
    /// changing sheet first steps to a number no sheet holds, then to its new one.
    /// </summary>
    private static SnPlan Build(IReadOnlyList<SnSheet> sheets, IReadOnlyDictionary<string, string> numbers)
    {
        var changing = sheets.Where(sheet => numbers[sheet.Id] != sheet.Number).ToList();
        var inUse = sheets.Select(sheet => sheet.Number).Concat(numbers.Values)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var steps = new List<(string From, string To)>();
        var parked = 0;
        foreach (var sheet in changing)
        {
            string holding;
            do holding = "~" + (++parked).ToString(CultureInfo.InvariantCulture);
            while (!inUse.Add(holding));
            steps.Add((sheet.Id, holding));
        }
        steps.AddRange(changing.Select(sheet => (sheet.Id, numbers[sheet.Id])));

        var clashes = numbers.Values.GroupBy(number => number, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        return new SnPlan(numbers, steps, sheets.Select(sheet => sheet.Id).ToList(), changing.Count, clashes);
    }
}
