using System.Globalization;
using Obtalix.Core.ProjectInfo;

namespace Obtalix.Core.Permits;

// What each slot on a form will show, with every source resolved.
public sealed record FillItem(FormSlot Slot, string Text, bool Checked, bool Missing);

public static class FormFill
{
    // Thai month names, as written on the form.
    static readonly string[] ThaiMonths =
    {
        "มกราคม", "กุมภาพันธ์", "มีนาคม", "เมษายน", "พฤษภาคม", "มิถุนายน",
        "กรกฎาคม", "สิงหาคม", "กันยายน", "ตุลาคม", "พฤศจิกายน", "ธันวาคม",
    };

    // A slot whose condition does not hold is filled empty.
    //
    // A check whose answer was left blank is reported as missing rather than
    // read as having been ticked one way.
    public static IReadOnlyList<FillItem> Plan(
        FormTemplate form, PermitData data, ProjectInfoValues project)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(project);

        // Per-plan set, so each check key is reported missing at most once.
        var missing = new HashSet<string>();
        var items = new List<FillItem>(form.Slots.Count);

        foreach (var slot in form.Slots)
        {
            if (slot.OnlyWhen is { } condition
                && Resolve(condition.Key, data, project) != condition.Value)
            {
                items.Add(new FillItem(slot, string.Empty, false, false));
                continue;
            }

            var value = Resolve(slot.Source, data, project);
            if (slot.Kind == SlotKind.Check)
            {
                // One report per question, not one per slot: yes and no read
                // from the same key.
                var blank = value.Length == 0 && missing.Add(slot.Source);
                // A blank answer matches no CheckWhen that isn't itself empty, so neither box is
                // ticked.
                items.Add(new FillItem(slot, string.Empty, value == slot.CheckWhen, blank));
                continue;
            }

            // A blank value shows as the slot says: a dash, nothing, or
            // reported as missing.
            if (value.Length > 0)
                items.Add(new FillItem(slot, value, false, false));
            else if (slot.Blank == BlankAs.Dash)
                items.Add(new FillItem(slot, "-", false, false));
            else if (slot.Blank == BlankAs.Empty)
                items.Add(new FillItem(slot, string.Empty, false, false));
            else
                items.Add(new FillItem(slot, string.Empty, false, true));
        }

        return items;
    }

    public static IReadOnlyList<FillItem> Missing(IReadOnlyList<FillItem> plan) =>
        plan.Where(i => i.Missing).ToList();

    // Keys beginning with "=" are derived from other answers; any other key
    // is read as saved.
    public static string Resolve(string key, PermitData data, ProjectInfoValues project)
    {
        switch (key)
        {
            case "=owner":
                // When the flag is not saved, the default true takes the client name from project
                // info.
                return data.Flag("owner.same_as_client", true)
                    ? project.Get(ProjectInfoField.ClientName).Trim()
                    : data.Get("owner.name");

            // The land owner is the owner unless the saver names someone else.
            case "=land_owner":
                return data.Flag("land.same_as_owner", true)
                    ? Resolve("=owner", data, project)
                    : data.Get("land.owner_name");

            case "=applicant":
                return data.Flag("applicant.same_as_owner", true)
                    ? Resolve("=owner", data, project)
                    : data.Get("applicant.name");

            case "=submit.day":
                // An absent or malformed date leaves all three date parts blank.
                return Date(data) is { } d ? d.Day.ToString(CultureInfo.InvariantCulture) : string.Empty;

            case "=submit.month":
                return Date(data) is { } m ? ThaiMonths[m.Month - 1] : string.Empty;

            case "=submit.year":
                // The Buddhist Era year used on Thai forms: 2024 becomes 2567.
                return Date(data) is { } y ? (y.Year + 543).ToString(CultureInfo.InvariantCulture) : string.Empty;

            case "=work_type_text":
                return ChoiceLabel("submit.work_type", data);

            // The deed number and its kind are one statement on the form
            // ("โฉนดที่ดิน เลขที่ …"), so they resolve together.
            case "=deed_text":
                var number = data.Get("land.deed_no");
                var kind = ChoiceLabel("land.deed_type", data);
                return number.Length == 0 ? string.Empty
                    : kind.Length == 0 ? number
                    : kind + " " + number;
        }

        return data.Get(key);
    }

    // The choice's own label rather than its stored value.
    static string ChoiceLabel(string key, PermitData data)
    {
        var value = data.Get(key);
        // First throws if the key is missing from PermitFields.All, so callers must pass a defined
        // choice field.
        var options = PermitFields.All.First(f => f.Key == key).Options;
        // An unmatched value gives a default option, whose label may be null; the ?? turns that
        // into empty.
        return options?.FirstOrDefault(o => o.Value == value).Label ?? string.Empty;
    }

    public static DateOnly? Date(PermitData data) =>
        DateOnly.TryParseExact(data.Get("submit.date"), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}

// The font size at which a line measured at the base size fits the width,
// never below the minimum.
public static class TextFit
{
    public static double SizeFor(double measuredAtBase, double baseSize, double width, double minSize) =>
        measuredAtBase <= width || measuredAtBase <= 0
            ? baseSize
            : Math.Max(minSize, baseSize * width / measuredAtBase);
}
