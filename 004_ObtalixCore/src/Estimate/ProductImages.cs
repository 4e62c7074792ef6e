/*
 * Keeps one picture per product code as a file named with the code plus a lowercase extension in
 * one directory. PathOf checks the extensions in Kinds order, so if both code.png and code.jpg
 * exist, the .png is returned. Set copies the source to a temporary ".new" file, removes the
 * picture PathOf finds, then renames the copy into place.
 */
namespace Obtalix.Core.Estimate;

/// <summary>
/// รูปสินค้าต่อรหัส อยู่ในโฟลเดอร์ estimate/images
/// เลือกรูปได้และตั้งเอง จึงเป็นไฟล์ ไม่อ่านรูปจากโมเดล
/// </summary>
public sealed class ProductImages(string directory)
{
    private static readonly string[] Kinds = [".png", ".jpg", ".jpeg", ".bmp"];

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "estimate", "images");

    public static bool IsPicture(string path) => Kinds.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// An empty code or a missing directory gives null without touching the disk.
    /// </summary>
    public string? PathOf(string code) => code.Length == 0 || !Directory.Exists(directory) ? null
        : Kinds.Select(k => Path.Combine(directory, code + k)).FirstOrDefault(File.Exists);

    /// <summary>คัดลอกเข้าโฟลเดอร์ในชื่อรหัส และลบรูปเก่าที่เป็นคนละนามสกุล</summary>
    public void Set(string code, string source)
    {
        // The extension is lowercased before checking, so ".JPG" is accepted and saved as ".jpg".
        if (!IsPicture(source)) throw new ArgumentException("รูปต้องเป็น .png .jpg หรือ .bmp", nameof(source));
        var target = Path.Combine(directory, code + Path.GetExtension(source).ToLowerInvariant());
        Directory.CreateDirectory(directory);
        // Copying to a side file first means a failed copy leaves the old picture untouched.
        File.Copy(source, target + ".new", overwrite: true);
        // File.Move does not overwrite, so an old picture with the same extension must be deleted
        // before the move.
        Remove(code);
        File.Move(target + ".new", target);
    }

    public void Remove(string code)
    {
        var existing = PathOf(code);
        if (existing is not null) File.Delete(existing);
    }
}
