namespace Obtalix.Core.FloorSlab
{
    /// <summary>คาน (หน่วยมม.)</summary>
    public sealed record SlabBeam(
        string Id, double X1, double Y1, double X2, double Y2,
        double LeftMm, double RightMm, double TopMm);

    /// <summary>จุดในระนาบ (มม.)</summary>
    public readonly record struct SlabPoint(double X, double Y);
}
