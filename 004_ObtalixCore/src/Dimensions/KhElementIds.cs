namespace Obtalix.Core.Dimensions;

/// <summary>
/// OBTALIX element identifiers: "KH-E-" + 32 uppercase hex characters.
/// </summary>
public static class KhElementIds
{
   /// <summary>
   /// A fresh KhElementId.
   /// </summary>
   public static string New() => New(Guid.NewGuid());

   /// <summary>
   /// KhElementId for the given guid (testable without spinning guids).
   /// </summary>
   public static string New(Guid guid) => "KH-E-" + guid.ToString("N").ToUpperInvariant();
}
