using System.Collections.Generic;

namespace Obtalix.Core.ProjectInfo;

/// <summary>
/// The fixed 10-row field-to-native-name table: one native IFC attribute and one native Revit
/// parameter per field. Column 1 of the table — the display name — is a producer-side label:
/// a producer hands it along with a resolved <c>(entity, attribute, label)</c> tag.
/// </summary>
public static class ProjectInfoFields
{
  /// <summary>Every mapping row, in <see cref="All"/>'s order.</summary>
  public static IReadOnlyList<ProjectInfoFieldMapping> Mappings { get; } =
  [
    new ProjectInfoFieldMapping(ProjectInfoField.ProjectCode, "IfcProject.Name", "PROJECT_NUMBER",
      "รหัสโครงการ", MultiLine: false),
    new ProjectInfoFieldMapping(ProjectInfoField.ProjectName, "IfcProject.LongName",
      "PROJECT_NAME", "ชื่อโครงการ", MultiLine: false),
    new ProjectInfoFieldMapping(ProjectInfoField.ProjectStatus, "IfcProject.Phase", "PROJECT_STATUS",
      "สถานะโครงการ", MultiLine: false),
    new ProjectInfoFieldMapping(ProjectInfoField.ProjectIssueDate, "IfcOwnerHistory.CreationDate",
      "PROJECT_ISSUE_DATE", "วันที่ออกแบบ", MultiLine: false),
    new ProjectInfoFieldMapping(ProjectInfoField.ClientName, "IfcActor (client)", "CLIENT_NAME",
      "ชื่อลูกค้า", MultiLine: false),
    new ProjectInfoFieldMapping(ProjectInfoField.SiteAddress, "IfcSite.SiteAddress",
      "PROJECT_ADDRESS", "ที่ตั้ง", MultiLine: true),
    new ProjectInfoFieldMapping(ProjectInfoField.BuildingName, "IfcBuilding.Name",
      "PROJECT_BUILDING_NAME", "ชื่ออาคาร", MultiLine: false),
    new ProjectInfoFieldMapping(ProjectInfoField.OrganizationName, "IfcOrganization.Name",
      "PROJECT_ORGANIZATION_NAME", "ชื่อบริษัท", MultiLine: false),
    new ProjectInfoFieldMapping(ProjectInfoField.OrganizationDescription,
      "IfcOrganization.Description", "PROJECT_ORGANIZATION_DESCRIPTION",
      "รายละเอียดบริษัท", MultiLine: false),
    new ProjectInfoFieldMapping(ProjectInfoField.Author, "IfcOwnerHistory.OwningUser",
      "PROJECT_AUTHOR", "ผู้จัดทำ", MultiLine: false),
  ];

  /// <summary>Every field, in <see cref="Mappings"/>' table order.</summary>
  public static IReadOnlyList<ProjectInfoField> All { get; } =
    [.. System.Linq.Enumerable.Select(Mappings, static m => m.Field)];

  /// <summary>Look up the table row for <paramref name="field"/>.</summary>
  public static ProjectInfoFieldMapping Mapping(ProjectInfoField field) =>
    System.Linq.Enumerable.FirstOrDefault(Mappings, m => m.Field == field)
    ?? throw new System.ArgumentOutOfRangeException(nameof(field),
      $"ฟิลด์ {field} ยังไม่มีแถวในตารางการจับคู่ชื่อ");

  /// <summary>The native IFC attribute for <paramref name="field"/>.</summary>
  public static string IfcName(ProjectInfoField field) => Mapping(field).IfcName;

  /// <summary>The native Revit <c>BuiltInParameter</c> name for <paramref name="field"/>.</summary>
  public static string RevitBuiltInParameter(ProjectInfoField field) => Mapping(field).RevitBuiltInParameter;

  /// <summary>
  /// The Thai display name for <paramref name="field"/> — column 1 of the fixed 10-row table,
  /// not the English column name.
  /// </summary>
  public static string DisplayName(ProjectInfoField field) => Mapping(field).DisplayName;

  /// <summary>
  /// Whether <paramref name="field"/>'s value may hold several text lines.
  /// </summary>
  public static bool IsMultiLine(ProjectInfoField field) => Mapping(field).MultiLine;
}
