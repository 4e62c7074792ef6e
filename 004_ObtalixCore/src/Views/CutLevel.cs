namespace Obtalix.Core.Views;

/// <summary>ระดับตัดแปลน — ชื่อ ระดับความสูง และเป็นชั้นอาคารหรือไม่</summary>
public sealed record CutLevel(string Name, double Elevation, bool IsStory = true);
