/*
 * Answers which type names an online family holds and which of them the open model already has.
 * Names read from an .rfa are cached per family id and version, both in a static dictionary and in
 * a JSON file, so Read can answer without opening the family. BuildAsync fills that cache on
 * Revit's API context through Names. ReadModel separately rebuilds the id-to-names map that
 * InModel consults.
 */
using System.IO;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Online;
using Obtalix.Revit.Adapter;
using Serilog;

namespace Obtalix.Revit.App.Online
{
    // ชนิด (Type) ในแต่ละแฟมิลี่ออนไลน์ — เปิด .rfa อ่านชื่อ Type ผ่าน RevitOnlineFamilies ซึ่งช้า
    // จึงแคชเป็นไฟล์ JSON บนดิสก์และในหน่วยความจำ; ชนิดที่อยู่ในโมเดลแล้วอ่านใหม่จากเอกสารทุกครั้งที่เรียก ReadModel
    internal sealed class FamilyTypeIndex : IFamilyTypeIndex
    {
        // แคชรายชื่อ Type ตามไฟล์ในหน่วยความจำ
        private static readonly Dictionary<string, IReadOnlyList<string>> Known = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps each family id from the online-family mark to the type names in the model.
        /// ReadModel replaces the whole map at once, so InModel sees either the old complete map or
        /// the new one.
        /// </summary>
        private static Dictionary<int, HashSet<string>> _model = new();
        public static void ReadModel(Document? document)
        {
            var model = new Dictionary<int, HashSet<string>>();
            // A null or family document leaves the map empty, so InModel returns false for
            // everything.
            if (document is not null && !document.IsFamilyDocument)
            {
                foreach (var family in new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>())
                {
                    var subject = ManagedElementStorage.Read(family);
                    if (subject?.Purpose != "online-family") continue;
                    var from = OnlineFamilyMark.Parse(subject.Source);
                    // Only families stored with the online-family purpose and a parsable source
                    // count. Unnamed types are dropped, names compare case-sensitively, and a
                    // later family with the same id overwrites an earlier one.
                    if (from.HasValue)
                        model[from.Value.Item1] = family.GetFamilySymbolIds()
                            .Select(id => document.GetElement(id)?.Name).OfType<string>().ToHashSet(StringComparer.Ordinal);
                }
            }
            _model = model;
        }

        public bool InModel(CatalogFamily family, string type) =>
            _model.TryGetValue(family.Id, out var known) && known.Contains(type);

        /// <summary>
        /// Because the version is in the file name, a new family version gets a fresh type list
        /// instead of the old one.
        /// </summary>
        private static string FilePath(CatalogFamily family) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBTALIX", "Revit",
            "online-families", "family-types", $"{family.Id}-v{family.Version}.json");

        // อ่านแคชชนิด (ความจำ → ดิสก์); ไม่มี/อ่านไม่ออก → null ให้ผู้เรียกอ่านจาก .rfa ใหม่
        public IReadOnlyList<string>? Read(CatalogFamily family)
        {
            string file = FilePath(family);
            if (Known.TryGetValue(file, out var known)) return known;
            try
            {
                // A JSON null gives no list and falls through to null. Only I/O, JSON and access
                // errors are caught; any other exception propagates.
                if (File.Exists(file) && JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) is { } list)
                    return Known[file] = list;
            }
            catch (Exception cause) when (cause is IOException or JsonException or UnauthorizedAccessException)
            { Log.Warning(cause, "Library Asset: type list {File} not read", file); }
            return null;
        }

        // อ่านชนิดจาก .rfa ในงานของ Revit; ผลส่งกลับผ่าน TaskCompletionSource
        public Task BuildAsync(CatalogFamily family, string path)
        {
            var answer = new TaskCompletionSource();
            // The returned task completes when the queued Revit work finishes and faults with its
            // exception. It carries no names, so callers then get them from Read.
            RevitTask.Current.Run("Library Asset: อ่าน Type ในแฟมิลี่", app =>
            {
                try { Names(app.Application, family, path); answer.SetResult(); }
                catch (Exception cause) { Log.Warning(cause, "Library Asset: types of {Family} not read", family.Name); answer.SetException(cause); }
            });
            return answer.Task;
        }

        // ต้องเรียกในบริบท API ของ Revit
        public IReadOnlyList<string> Names(Autodesk.Revit.ApplicationServices.Application application, CatalogFamily family, string path)
        {
            var cached = Read(family);
            if (cached is not null) return cached;
            var names = RevitOnlineFamilies.TypeNames(application, path);
            string file = FilePath(family);
            // The memory cache is filled before the disk write, so a failed write is only logged
            // and the list stays available for the session.
            Known[file] = names;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, JsonSerializer.Serialize(names));
            }
            catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
            { Log.Warning(cause, "Library Asset: type list {File} not kept", file); }
            Log.Information("Library Asset: {Family} ({Id} v{Version}) holds {Count} types", family.Name, family.Id, family.Version, names.Count);
            return names;
        }
    }
}
