/*
 * Maps each distinct roof section that is not its own plate to a Revit FamilySymbol, keyed by
 * section id. Catalog ids are matched to a loaded family and type pair, and loaded from an .rfa
 * when no match exists; other ids go through Resolve. Gutter families are then reloaded from their
 * file once per family name, and the same type name is found again. Every symbol in the result is
 * activated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.RoofStructure;
using Obtalix.Core.Naming;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    // ประเภทหลังคา (ตัวรวม) ด้วย family/type ที่เจาะจง — หา type นั้นก่อน, ไม่มี → โหลดประกาศในตัว
    public IReadOnlyDictionary<string, FamilySymbol> RoofTypes(IEnumerable<RsSection> types)
    {
        var map = new Dictionary<string, FamilySymbol>();
        // Holds gutter family names already reloaded, so a family shared by several sections is
        // loaded only once per call.
        var warned = new HashSet<string>();
        // When ids repeat, only the first section is kept; own-plate sections get no entry.
        foreach (var t in types.DistinctBy(t => t.Id).Where(t => !t.IsOwnPlate))
        {
            var cat = RevitRoofStructureReader.FromCatalogId(t.Id);
            FamilySymbol? fs;
            if (cat is not null)
            {
                // An already-loaded match avoids touching the file system.
                fs = new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .FirstOrDefault(s => LorrivanNames.Is(s.FamilyName, cat.Value.Family) && s.Name == cat.Value.Type);
                if (fs is null)
                {
                    // Shared/Name — ของ add-in OBTALIX: รับ .rfa จาก catalog ที่ sync แล้ว
                    var rfa = SyncedAddinFamily?.Invoke(cat.Value.Family)
                              ?? Path.Combine(Path.GetDirectoryName(typeof(RevitModelWriter).Assembly.Location)!, "Families", cat.Value.Family + ".rfa");
                    // The synced catalog path wins; the fallback is a Families folder beside this
                    // assembly.
                    if (!File.Exists(rfa)) throw new InvalidOperationException($"ไม่พบไฟล์แฟมิลี่ {cat.Value.Family}.rfa — ซิงค์ใน OBTALIX ออนไลน์ › Addins Family");
                    // If loading reports failure or gives no symbol, the same collector search
                    // runs again.
                    if (!_document.LoadFamilySymbol(rfa, cat.Value.Type, new ReplaceAddinFamily(), out fs) || fs is null)
                        fs = new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                             .FirstOrDefault(s => LorrivanNames.Is(s.FamilyName, cat.Value.Family) && s.Name == cat.Value.Type);
                }
            }
            else fs = Resolve(t.Id) as FamilySymbol;
            // Any unresolved section aborts the whole call, so callers get every type or an
            // exception.
            if (fs is null) throw new InvalidOperationException($"โหลด Type {t.Label} ไม่ได้");
            if (LorrivanNames.StartsWith(fs.FamilyName, "Gutter", StringComparison.OrdinalIgnoreCase) && warned.Add(fs.FamilyName))
            {
                // Current Standard: Shared/Name → รับจาก catalog ที่ sync แล้ว
                var name = fs.FamilyName;
                var loaded = fs.Name;
                var rfa = SyncedAddinFamily?.Invoke(name)
                          ?? Path.Combine(Path.GetDirectoryName(typeof(RevitModelWriter).Assembly.Location)!, "Families", name + ".rfa");
                // If the file is missing or loading fails, the current symbol is kept; after a
                // reload, the previous type name is searched for, falling back to fs.
                if (File.Exists(rfa) && _document.LoadFamily(rfa, new ReplaceAddinFamily(), out var fam))  // [Current Standard] Shared/Name — Overwrite
                    fs = new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                         .FirstOrDefault(s => LorrivanNames.Is(s.FamilyName, name) && s.Name == loaded) ?? fs;
            }
            // Activation happens before the symbol is stored in the map.
            if (!fs.IsActive) fs.Activate();
            map[t.Id] = fs;
        }
        return map;
    }
}
