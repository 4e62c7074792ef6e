using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Permits;

/// <summary>
/// The five roles on a permit: a person from the library (name, license and signing page move
/// with them) or nobody picked for the role.
/// </summary>
public static class PermitRoles
{
    /// <summary>
    /// These values are built into the data keys, so renaming one orphans what is already saved
    /// under it.
    /// </summary>
    public const string Architect = "architect";
    public const string Structural = "structural";
    public const string Electrical = "electrical";
    public const string Sanitary = "sanitary";
    public const string Drafter = "drafter";

    /// <summary>
    /// The order here is the order roles are listed and counted.
    /// </summary>
    public static IReadOnlyList<(string Role, string Th)> All { get; } =
    [
        (Architect, "สถาปนิก"),
        (Structural, "วิศวกรโครงสร้าง"),
        (Electrical, "วิศวกรไฟฟ้า"),
        (Sanitary, "วิศวกรสุขาภิบาล"),
        (Drafter, "ผู้เขียนแบบ"),
    ];

    /// <summary>Where the picked person's ID lives.</summary>
    public static string PersonKey(string role) => "role." + role + ".person_id";
    /// <summary>
    /// Name and license are copied onto the permit, so the form still fills if the person is later
    /// changed in the library.
    /// </summary>
    public static string NameKey(string role) => "role." + role + ".name";
    public static string LicenseKey(string role) => "role." + role + ".license";

    /// <summary>How many of the five roles have a name.</summary>
    public static int Chosen(PermitData data) => All.Count(r => data.Get(NameKey(r.Role)).Length > 0);

    /// <summary>
    /// Who is on this role's line. A person from the library carries their ID, name and
    /// license; no person clears all three.
    /// </summary>
    public static PermitData WithRole(this PermitData data, string role, Professional? person)
    {
        ArgumentNullException.ThrowIfNull(data);
        // All three keys are written together so a cleared role leaves no stale name or license
        // behind.
        data = data
            .With(PersonKey(role), person?.Id.ToString("D") ?? string.Empty)
            .With(NameKey(role), person?.Name ?? string.Empty)
            .With(LicenseKey(role), person?.Get("pro.license_no") ?? string.Empty);

        // When this role is the permit's signer, the picked person becomes the signing professional too.
        return person is not null && data.Get("n2.signer") == role ? data.WithProfessional(person) : data;
    }

    /// <summary>
    /// Point the permit's own signer at the given role, and at the person on it when there is one.
    /// </summary>
    public static PermitData WithSigner(this PermitData data, string role, Professional? person)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The signer is stored by role, so a later WithRole on that role also replaces the signing
        // professional.
        data = data.With("n2.signer", role);
        return person is null ? data : data.WithProfessional(person);
    }
}
