namespace Obtalix.Core.Online;

/// <summary>One device: its name, the Revit it runs and the add-in build it has.</summary>
public sealed record DeviceInfo(
    string Name,      // what the device is called
    string Revit,     // which Revit
    string Addin)     // which add-in build
{
}
