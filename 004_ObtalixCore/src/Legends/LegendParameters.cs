namespace Obtalix.Core.Legends;

/// <summary>The plugin's shared door/window parameters: the eight rows a legend's
/// metadata table prints, each identified by a fixed GUID rather than by its name.
///
/// This is the PLUGIN catalogue and it stays at eight.</summary>
public static class LegendParameters
{
    /// <summary>
    /// The GUID is what identifies each parameter; the name, including its Thai part, can be edited
    /// without losing the binding, but changing a GUID detaches it from parameters already in
    /// projects.
    /// </summary>
    public static SharedParameterSpec Profile { get; } = new(new Guid("878a3036-c303-4e54-92d1-8b7b873a4fe1"), "KH_01_Profile(โปรไฟล์อลูมิเนียม)");
    public static SharedParameterSpec Frame { get; } = new(new Guid("66134c4a-76ee-4fbd-b57c-90726c459776"), "KH_02_Frame(วัสดุวงกบ)");
    public static SharedParameterSpec Panel { get; } = new(new Guid("24949697-4746-4122-9d95-c7fad010e1ef"), "KH_03_Panel(วัสดุกรอบบาน)");
    public static SharedParameterSpec Glass { get; } = new(new Guid("52de7bf1-9f1b-4fbf-9e5d-77d68e1990d7"), "KH_04_Glass(วัสดุบานกระจก)");
    public static SharedParameterSpec Hinge { get; } = new(new Guid("6c56ad69-a175-4960-9460-15dc61041545"), "KH_05_Hinge(บานพับ)");
    public static SharedParameterSpec Lock { get; } = new(new Guid("bebaddbb-0e53-4aad-8430-23886eb53a93"), "KH_06_Lock(ชุดล็อค มือจับ)");
    public static SharedParameterSpec Hardware { get; } = new(new Guid("1e765d22-6b09-4488-98bf-f81485bba54a"), "KH_07_Hardware(อุปกรณ์อื่นๆ)");
    public static SharedParameterSpec Remark { get; } = new(new Guid("71d1b6c2-a010-4d21-aaca-0e37dba162f6"), "KH_08_Remark(หมายเหตุ)");

    /// <summary>
    /// The order matches the rows after the size row in LegendRows.Defaults; a parameter added here
    /// does not appear in the legend until a row uses its key.
    /// </summary>
    public static IReadOnlyList<SharedParameterSpec> All { get; } =
        [Profile, Frame, Panel, Glass, Hinge, Lock, Hardware, Remark];
}
