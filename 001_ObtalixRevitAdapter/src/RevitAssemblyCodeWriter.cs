using Autodesk.Revit.DB;

using Obtalix.Core.Estimate.Readiness;

namespace Obtalix.Revit.Adapter;

// Writes the estimate's classification into a project document: a table file loaded as the
// document's Assembly Code table, and the codes the user chose stamped on their types. Reading
// the loaded table back is here too, so the window can say what a load would replace.
public static class RevitAssemblyCodeWriter
{
	// The loaded table — its file, its rows — and the Assembly Code of every type in the model.
	public static ProjectTable ReadProjectTable(Document document)
	{
		ArgumentNullException.ThrowIfNull(document);

		var rows = new List<TableRow>();
		string? path = null;
		if (AssemblyCodeTable.GetAssemblyCodeTable(document) is { } standard)
		{
			foreach (var entry in standard.GetKeyBasedTreeEntries())
			{
				rows.Add(entry is ClassificationEntry row
					? new TableRow(row.Key, row.Description, row.ParentKey,
						row.CategoryId == ElementId.InvalidElementId ? null : row.CategoryId.Value)
					: new TableRow(entry.Key, string.Empty, entry.ParentKey, null));
			}

			try
			{
				path = standard.GetExternalResourceReferences().Values.FirstOrDefault()?.InSessionPath;
			}
			catch (Autodesk.Revit.Exceptions.ApplicationException) { }
		}

		// One code per type, blanks included; the window drops the blank ones itself.
		var codes = new FilteredElementCollector(document)
			.WhereElementIsElementType()
			.Select(type => type.get_Parameter(BuiltInParameter.UNIFORMAT_CODE)?.AsString())
			.OfType<string>()
			.ToList();

		// A table with no file behind it has a null path.
		return new ProjectTable(document.Title, string.IsNullOrWhiteSpace(path) ? null! : path, rows, codes);
	}

	// Loads the table file as the document's Assembly Code table, as one undo step. Null when it
	// loaded, otherwise what went wrong.
	public static string? LoadProjectTable(Document document, string path)
	{
		ArgumentNullException.ThrowIfNull(document);

		using var transaction = new Transaction(document, "OBTALIX: โหลดตาราง Assembly Code");
		transaction.Start();
		var problem = Load(document, path);
		if (problem is null)
		{
			transaction.Commit();
		}
		else
		{
			transaction.RollBack();
		}

		return problem;
	}

	// Stamps each planned code on the type of the element that stands for it, loading the table
	// first when one is given — all in one transaction, so one Ctrl+Z takes the whole set back.
	// A table that fails to load is reported, and the codes are still written.
	public static CodeWriteResult Write(Document document, IReadOnlyList<CodeWrite> plan, string? table)
	{
		ArgumentNullException.ThrowIfNull(document);

		using var transaction = new Transaction(document, "OBTALIX: ใส่ Assembly Code");
		transaction.Start();
		var problem = table is null ? null : Load(document, table);

		var written = 0;
		var skipped = new List<string>();
		foreach (var write in plan)
		{
			// The plan names a type by the unique id of one of its elements; an element gone since
			// the read, or a type whose code can't be set, is skipped by the type's name.
			var element = document.GetElement(write.ElementId);
			var code = element is null ? null
				: (document.GetElement(element.GetTypeId()) as ElementType)?.get_Parameter(BuiltInParameter.UNIFORMAT_CODE);
			if (code is null || code.IsReadOnly)
			{
				skipped.Add(write.TypeName);
				continue;
			}

			code.Set(write.NewCode);
			written++;
		}

		transaction.Commit();
		return new CodeWriteResult(written, skipped, table is not null && problem is null, problem);
	}

	// Loads the file into the document's table inside the caller's transaction.
	private static string? Load(Document document, string path)
	{
		if (AssemblyCodeTable.GetAssemblyCodeTable(document) is not { } standard)
		{
			return "โปรเจกต์นี้ไม่มีตาราง Assembly Code";
		}

		var reference = ExternalResourceReference.CreateLocalResource(document,
			ExternalResourceTypes.BuiltInExternalResourceTypes.AssemblyCodeTable,
			ModelPathUtils.ConvertUserVisiblePathToModelPath(path), PathType.Absolute);
		using var results = new KeyBasedTreeEntriesLoadResults();
		try
		{
			// The same file loaded again unchanged counts as loaded.
			if (standard.LoadFrom(reference, results) is ExternalResourceLoadStatus.Success or ExternalResourceLoadStatus.ResourceAlreadyCurrent)
			{
				return null;
			}
		}
		catch (Autodesk.Revit.Exceptions.ApplicationException e)
		{
			return e.Message;
		}

		// Only the first three bad lines are named, so the message stays one line.
		var errors = results.GetFileReadErrors().Concat(results.GetFileSyntaxErrors()).ToList();
		return errors.Count == 0
			? "Revit โหลดไฟล์ตารางไม่ได้"
			: "Revit อ่านไฟล์ตารางไม่ได้: " + string.Join(", ", errors.Take(3)) + (errors.Count > 3 ? " …" : string.Empty);
	}
}
