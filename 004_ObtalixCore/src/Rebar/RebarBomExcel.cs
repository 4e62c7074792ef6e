/*
 * Turns a BomReport into an .xlsx package by writing every XML part as a string into a zip
 * archive. Write first builds seven in-memory Sheet objects (rows of Cells, row heights, column
 * widths, an optional header row and prebuilt drawing-shape XML), then writes the content types,
 * relationships, workbook and stylesheet, and for each sheet its worksheet part plus a drawing
 * part when it has shapes. The position of a sheet in that array fixes its part names and
 * relationship ids, so every part of the package follows that one order. Each Cell's style number
 * is an index into the fixed stylesheet, and shapes are one-cell anchors measured in pixels and
 * converted to EMU.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace Obtalix.Core.Rebar;

// The .xlsx is written by hand. Text cells are inline strings, so the only shared part is the
// stylesheet and the workbook needs no OpenXml dependency.
//
// The shape is the point: the bar's polyline is drawn as a spPr/custGeom drawing scaled into
// its own cell, with its dimension labels beside each leg.
public static class RebarBomExcel
{
	/// <summary>
	/// Same names and order as the sheets Write builds; Write itself takes each name from its
	/// Sheet, not from this list.
	/// </summary>
	public static readonly IReadOnlyList<string> SheetNames = ["Summary", "BBS", "Cutting Plan", "Cut Diagram", "Offcut", "Cut Settings", "Source"];

	/// <summary>
	/// Piece colours on the cut diagram, picked by the code's index in the report rows and wrapped
	/// with modulo, so codes past the eighth reuse colours.
	/// </summary>
	private static readonly string[] Palette = ["1B5EA6", "2E8B57", "7A4FA0", "B26A00", "C8423F", "00808C", "96582A", "C43C8C"];

	/// <summary>
	/// Cells styled Plain are written with cellXfs index 10, a bordered, wrapped xf, so index 0
	/// stays the workbook default for cells that are never written.
	/// </summary>
	private const int PlainNamed = 10;

	// Indices into Styles' <cellXfs> — these are just the order the strings there are laid down in.
	private const int Plain = 0, Head = 1, Num3 = 2, Int = 3, Title = 4, TotalText = 5, Total3 = 6, TotalInt = 7, Note = 8, Warn = 9;

	// 164 is the one custom format; the rest are Excel built-ins.
	private const string Styles =
		"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
		"<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
		"<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.000\"/></numFmts>" +
		"<fonts count=\"5\">" +
			"<font><sz val=\"10\"/><name val=\"Tahoma\"/></font>" +
			"<font><b/><sz val=\"10\"/><color rgb=\"FFFFFFFF\"/><name val=\"Tahoma\"/></font>" +
			"<font><b/><sz val=\"14\"/><color rgb=\"FF263544\"/><name val=\"Tahoma\"/></font>" +
			"<font><sz val=\"9\"/><color rgb=\"FF6B7785\"/><name val=\"Tahoma\"/></font>" +
			"<font><b/><sz val=\"10\"/><name val=\"Tahoma\"/></font>" +
		"</fonts>" +
		"<fills count=\"5\">" +
			"<fill><patternFill patternType=\"none\"/></fill>" +
			"<fill><patternFill patternType=\"gray125\"/></fill>" +
			"<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FF263544\"/><bgColor indexed=\"64\"/></patternFill></fill>" +
			"<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFDCE6EE\"/><bgColor indexed=\"64\"/></patternFill></fill>" +
			"<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFFBF1DE\"/><bgColor indexed=\"64\"/></patternFill></fill>" +
		"</fills>" +
		"<borders count=\"2\"><border/><border>" +
			"<left style=\"thin\"><color rgb=\"FFD3DAE2\"/></left><right style=\"thin\"><color rgb=\"FFD3DAE2\"/></right>" +
			"<top style=\"thin\"><color rgb=\"FFD3DAE2\"/></top><bottom style=\"thin\"><color rgb=\"FFD3DAE2\"/></bottom>" +
		"</border></borders>" +
		"<cellStyleXfs count=\"1\"><xf/></cellStyleXfs>" +
		"<cellXfs count=\"11\">" +
			"<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
			"<xf fontId=\"1\" fillId=\"2\" borderId=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment horizontal=\"center\" vertical=\"center\" wrapText=\"1\"/></xf>" +
			"<xf fontId=\"0\" borderId=\"1\" numFmtId=\"164\" applyNumberFormat=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\"/></xf>" +
			"<xf fontId=\"0\" borderId=\"1\" numFmtId=\"3\" applyNumberFormat=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\"/></xf>" +
			"<xf fontId=\"2\" applyFont=\"1\"/>" +
			"<xf fontId=\"4\" fillId=\"3\" borderId=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\"/></xf>" +
			"<xf fontId=\"4\" fillId=\"3\" borderId=\"1\" numFmtId=\"164\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyNumberFormat=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\"/></xf>" +
			"<xf fontId=\"4\" fillId=\"3\" borderId=\"1\" numFmtId=\"3\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyNumberFormat=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\"/></xf>" +
			"<xf fontId=\"3\" applyFont=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\"/></xf>" +
			"<xf fontId=\"0\" fillId=\"4\" borderId=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\" wrapText=\"1\"/></xf>" +
			"<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\" wrapText=\"1\"/></xf>" +
		"</cellXfs></styleSheet>";

	// EMU per px at 96 DPI, and per typographic point.
	private const double ShapeColWidth = 32, ShapeRowHeight = 66;
	/// <summary>
	/// Converts pixel offsets and sizes to DrawingML EMU; every anchor and shape extent is
	/// multiplied by EmuPerPx.
	/// </summary>
	private const long EmuPerPx = 9525, EmuPerPt = 12700;

	/// <summary>
	/// Short factory so sheet builders can list cells inline; the style defaults to Plain.
	/// </summary>
	private static Cell C(object? v, int s = Plain) => new(v, s);

	/// <summary>
	/// Overwrites any file at path (FileMode.Create) with a complete workbook.
	/// </summary>
	public static void Write(string path, BomReport report)
	{
		// All sheets are built before the file is opened, so an exception while building leaves an
		// existing file untouched.
		var sheets = new[] { Summary(report), Bbs(report), Plan(report), Diagram(report), Offcuts(report), Settings(report), Source(report) };
		using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
		using var zip = new ZipArchive(file, ZipArchiveMode.Create);
		// The using disposes the entry stream before the next entry is created, which a
		// Create-mode ZipArchive needs because only one entry can be open at a time; the UTF-8
		// encoding carries no BOM.
		void Put(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)); w.Write(xml); }
		var ct = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
			"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
			"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
			"<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
			"<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
		// Overrides are numbered from 1 in sheet order and must name exactly the parts written in
		// the last loop; a drawing override appears only for sheets that have shapes, matching the
		// drawing parts that loop writes.
		for (var i = 0; i < sheets.Length; i++)
		{
			ct.Append(CultureInfo.InvariantCulture, $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
			if (sheets[i].Shapes.Count > 0) ct.Append(CultureInfo.InvariantCulture, $"<Override PartName=\"/xl/drawings/drawing{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>");
		}
		Put("[Content_Types].xml", ct + "</Types>");
		Put("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
		var wb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
		var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
		var names = new StringBuilder();
		// Sheet i gets sheetId and rId i+1, and those rIds must match the workbook relationships
		// built alongside.
		for (var i = 0; i < sheets.Length; i++)
		{
			wb.Append(CultureInfo.InvariantCulture, $"<sheet name=\"{Esc(sheets[i].Name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>");
			rels.Append(CultureInfo.InvariantCulture, $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>");
			// HeaderRow is a zero-based row index while the print-title range is 1-based, hence
			// hr+1: a header at index 3 repeats row $4:$4 on every printed page; localSheetId is
			// the zero-based sheet position.
			if (sheets[i].HeaderRow is { } hr) names.Append(CultureInfo.InvariantCulture, $"<definedName name=\"_xlnm.Print_Titles\" localSheetId=\"{i}\">'{sheets[i].Name}'!${hr + 1}:${hr + 1}</definedName>");
		}
		wb.Append("</sheets>");
		// definedNames is emitted only when at least one sheet has a header row; the discarded
		// result just lets the conditional append stay on one line.
		_ = names.Length > 0 ? wb.Append("<definedNames>").Append(names).Append("</definedNames>") : wb;
		Put("xl/workbook.xml", wb + "</workbook>");
		// Worksheets take rId1..rIdN, so the stylesheet gets the next free id N+1.
		Put("xl/_rels/workbook.xml.rels", rels + "<Relationship Id=\"rId" + (sheets.Length + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
		Put("xl/styles.xml", Styles);
		for (var i = 0; i < sheets.Length; i++)
		{
			// The sheet's own relationship file is separate, so its drawing can reuse rId1, which
			// SheetXml writes into the drawing element.
			Put($"xl/worksheets/sheet{i + 1}.xml", SheetXml(sheets[i], i + 1));
			if (sheets[i].Shapes.Count == 0) continue;
			Put($"xl/worksheets/_rels/sheet{i + 1}.xml.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing{i + 1}.xml\"/></Relationships>");
			Put($"xl/drawings/drawing{i + 1}.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
				"<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
				string.Concat(sheets[i].Shapes) + "</xdr:wsDr>");
		}
	}

	// Numbers are serialised invariantly: an inline <v> takes the cell's own number format.
	private static string SheetXml(Sheet s, int index)
	{
		// Takes index to know whether this is the first sheet, which is the only one marked as the
		// selected tab.
		var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
			"<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
		// fitToWidth in pageSetup only takes effect together with fitToPage in sheetPr.
		xml.Append("<sheetPr><pageSetUpPr fitToPage=\"1\"/></sheetPr>");
		// The first sheet gets no frozen pane; the others freeze everything through the header
		// row, e.g. a header at index 3 gives ySplit 4 and scrolling starts at A5.
		xml.Append(index == 1 ? "<sheetViews><sheetView workbookViewId=\"0\" tabSelected=\"1\"/></sheetViews>"
			: s.HeaderRow is { } hr ? $"<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"{hr + 1}\" topLeftCell=\"A{hr + 2}\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>"
			: "<sheetViews><sheetView workbookViewId=\"0\"/></sheetViews>");
		// Widths map in order to columns 1, 2, 3 …; columns past the list keep Excel's default
		// width.
		if (s.Widths.Count > 0)
		{
			xml.Append("<cols>");
			for (var i = 0; i < s.Widths.Count; i++) xml.Append(CultureInfo.InvariantCulture, $"<col min=\"{i + 1}\" max=\"{i + 1}\" width=\"{s.Widths[i]}\" customWidth=\"1\"/>");
			xml.Append("</cols>");
		}
		xml.Append("<sheetData>");
		// Rows are zero-based in the Sheet and 1-based in the XML; Heights is keyed by the
		// zero-based index that Sheet.Add returned.
		for (var r = 0; r < s.Rows.Count; r++)
		{
			xml.Append(CultureInfo.InvariantCulture, $"<row r=\"{r + 1}\" ");
			// Title, header and shape rows carry an explicit height.
			if (s.Heights.TryGetValue(r, out var ht)) xml.Append(CultureInfo.InvariantCulture, $"ht=\"{ht}\" customHeight=\"1\" ");
			xml.Append('>');
			for (var c = 0; c < s.Rows[r].Count; c++)
			{
				var cell = s.Rows[r][c];
				var inXml = Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
				// Plain is remapped to the bordered xf (see PlainNamed); every other style number
				// goes straight through as a cellXfs index.
				var style = $" s=\"{(cell.Style == Plain ? PlainNamed : cell.Style)}\"";
				switch (cell.Value)
				{
					// A null value with Plain style writes nothing, so the cell stays unbordered;
					// a null with any other style still writes an empty styled cell so fills and
					// borders show, as in total rows.
					case null: if (cell.Style != Plain) xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{inXml}\"{style}/>"); break;
					// "R" keeps enough digits for the double to round-trip, and the invariant
					// culture keeps a dot as the decimal separator.
					case double d: xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{inXml}\"{style}><v>{d.ToString("R", CultureInfo.InvariantCulture)}</v></c>"); break;
					case int i: xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{inXml}\"{style}><v>{i.ToString(CultureInfo.InvariantCulture)}</v></c>"); break;
					case long l: xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{inXml}\"{style}><v>{l.ToString(CultureInfo.InvariantCulture)}</v></c>"); break;
					// Any other value, including strings, becomes an escaped inline string with
					// whitespace preserved.
					default:
						var text = Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? "";
						xml.Append(CultureInfo.InvariantCulture, $"<c r=\"{inXml}\" t=\"inlineStr\"{style}><is><t xml:space=\"preserve\">{Esc(text)}</t></is></c>");
						break;
				}
			}
			xml.Append("</row>");
		}
		xml.Append("</sheetData>");
		// Landscape, one page wide and as many pages tall as the table needs.
		xml.Append("<pageMargins left=\"0.4\" right=\"0.4\" top=\"0.5\" bottom=\"0.6\" header=\"0.3\" footer=\"0.3\"/>");
		xml.Append("<pageSetup paperSize=\"8\" orientation=\"landscape\" fitToWidth=\"1\" fitToHeight=\"0\"/>");
		// The ampersands are XML-escaped header/footer codes: &A is the sheet name, &P the page
		// number and &N the page count.
		xml.Append("<headerFooter><oddFooter>&amp;L&amp;8Rebar BOM · &amp;A&amp;R&amp;8หน้า &amp;P / &amp;N</oddFooter></headerFooter>");
		// Only sheets that have shapes reference a drawing, matching the relationship file Write
		// creates for them.
		if (s.Shapes.Count > 0) xml.Append("<drawing r:id=\"rId1\"/>");
		return xml + "</worksheet>";
	}

	/// <summary>
	/// Escapes the five XML-special characters; the fallback covers a null result.
	/// </summary>
	private static string Esc(string s) => SecurityElement.Escape(s) ?? "";

	/// <summary>
	/// Converts a zero-based column index to letters in bijective base 26: 0 → A, 25 → Z, 26 → AA,
	/// 701 → ZZ.
	/// </summary>
	private static string Column(int index)
	{
		var name = "";
		for (var n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
		return name;
	}

	// ——— Shape diagram ———

	private static IEnumerable<string> Outline(BomRow r, int row, int col, double colChars, double rowPt, int id)
	{
		// Yields one polyline shape plus one label per dimensioned leg, all anchored to the same
		// cell; a bar with fewer than two points yields nothing.
		var pts = r.Outline;
		if (pts.Count < 2) yield break;
		var minX = pts.Min(p => p.X);
		var minY = pts.Min(p => p.Y);
		var dx = pts.Max(p => p.X) - minX;
		var dy = pts.Max(p => p.Y) - minY;
		// Cell size in pixels: width from the column's character width and height from points at
		// 0.75 pt per pixel, so 32 chars and 66 pt give 229 × 88 px.
		var cellW = Px(colChars);
		var cellH = rowPt / 0.75;
		var pad = 34.0;
		// The fitted scale leaves 34 px each side horizontally and 34 px in total vertically for
		// labels; a flat bar (dy near zero) is fitted by width alone. For a straight 3000 mm bar k
		// is 161/3000, the shape is 161 × 1 px and it is centred at x 34, y 43.5.
		var sx = (cellW - 68) / Math.Max(dx, 1e-6);
		var k = Math.Min(sx, dy < 1e-6 ? double.MaxValue : (cellH - pad) / dy);
		var shapeW = Math.Max(dx * k, 1);
		var shapeH = Math.Max(dy * k, 1);
		var ox = (cellW - shapeW) / 2;
		var oy = (cellH - shapeH) / 2;
		// Pixel points inside the cell with y flipped, because model y grows up while sheet
		// offsets grow down; these drive label placement only.
		var p = pts.Select(v => (x: ox + (v.X - minX) * k, y: oy + (dy - (v.Y - minY)) * k)).ToList();
		// The path's own coordinate space puts 1000 units on the longer side of the bounding box,
		// and the shape's extent then stretches it to shapeW × shapeH.
		var scale = (long)Math.Max(1, Math.Round(dx * 1000 / Math.Max(dx, dy)));
		var scaleH = (long)Math.Max(1, Math.Round(dy * 1000 / Math.Max(dx, dy)));
		var path = new StringBuilder();
		for (int i = 0; i < pts.Count; i++)
		{
			var x = (long)Math.Round((pts[i].X - minX) / Math.Max(dx, dy) * 1000);
			// The y flip is repeated in path space by subtracting from the path height.
			var yy = scaleH - (long)Math.Round((pts[i].Y - minY) / Math.Max(dx, dy) * 1000);
			path.Append(i == 0 ? $"<a:moveTo><a:pt x=\"{x}\" y=\"{yy}\"/></a:moveTo>" : $"<a:lnTo><a:pt x=\"{x}\" y=\"{yy}\"/></a:lnTo>");
		}
		yield return Anchor(row, col, ox, oy, shapeW, shapeH,
			$"<xdr:sp macro=\"\" textlink=\"\"><xdr:nvSpPr><xdr:cNvPr id=\"{id + 1}\" name=\"Shape {id}\"/><xdr:cNvSpPr/></xdr:nvSpPr>" +
			$"<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{(long)(shapeW * EmuPerPx)}\" cy=\"{(long)(shapeH * EmuPerPx)}\"/></a:xfrm>" +
			$"<a:custGeom><a:avLst/><a:gdLst/><a:ahLst/><a:cxnLst/><a:rect l=\"0\" t=\"0\" r=\"r\" b=\"b\"/>" +
			$"<a:pathLst><a:path w=\"{scale}\" h=\"{scaleH}\" fill=\"none\">{path}</a:path></a:pathLst></a:custGeom>" +
			"<a:noFill/><a:ln w=\"25400\" cap=\"rnd\"><a:solidFill><a:srgbClr val=\"34414E\"/></a:solidFill><a:round/></a:ln></xdr:spPr></xdr:sp>");
		// Labels are pushed away from this centroid of the drawn vertices, which puts them on the
		// outside of bends.
		var cx = p.Average(v => v.x);
		var cy = p.Average(v => v.y);
		// When HookStart is positive the first segment gets no label, so dimension d is matched to
		// segment d+1; the loop ends when either segments or dimensions run out.
		var firstLeg = r.HookStart > 0 ? 1 : 0;
		for (int i = firstLeg, d = 0; i < p.Count - 1 && d < r.Dims.Count; i++, d++)
		{
			var (ax, ay) = p[i];
			var (bx, by) = p[i + 1];
			var mx = (ax + bx) / 2;
			var my = (ay + by) / 2;
			var dx2 = bx - ax;
			var dy2 = by - ay;
			var len = Math.Max(1e-6, Math.Sqrt(dx2 * dx2 + dy2 * dy2));
			// Unit normal of the leg, obtained by rotating its direction a quarter turn.
			var nx = -dy2 / len;
			var ny = dx2 / len;
			// The normal is flipped to face away from the centroid; when the midpoint sits on the
			// centroid line, as on a straight bar, it is made to point up. For the straight bar
			// above, ny becomes −1 and the label sits 9 px above the line.
			if (nx * (mx - cx) + ny * (my - cy) < -1e-6 || (Math.Abs(nx * (mx - cx) + ny * (my - cy)) <= 1e-6 && ny > 0)) { nx = -nx; ny = -ny; }
			var text = RebarBom.Dim(r, d);
			// Label size is estimated at 6.5 px per character plus 6 px, not measured from the
			// font.
			var textW = text.Length * 6.5 + 6;
			const double textH = 14;
			// A leg whose normal is mostly horizontal (a vertical leg) needs half the text width
			// of clearance; otherwise half the text height is enough.
			var reach = Math.Abs(nx) > .7 ? textW / 2 + 3 : textH / 2 + 2;
			// Pushed outward along the segment's normal, then kept inside the cell.
			var tx = Math.Clamp(mx + nx * reach - textW / 2, 0, cellW - textW);
			var ty = Math.Clamp(my + ny * reach - textH / 2, 0, cellH - textH);
			yield return Anchor(row, col, tx, ty, textW, textH,
				$"<xdr:sp macro=\"\" textlink=\"\"><xdr:nvSpPr><xdr:cNvPr id=\"{id * 100 + d + 2}\" name=\"Length {id}.{d}\"/><xdr:cNvSpPr txBox=\"1\"/></xdr:nvSpPr>" +
				$"<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{(long)(textW * EmuPerPx)}\" cy=\"{(long)(textH * EmuPerPx)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>" +
				"<a:noFill/><a:ln><a:noFill/></a:ln></xdr:spPr><xdr:txBody><a:bodyPr wrap=\"none\" lIns=\"0\" tIns=\"0\" rIns=\"0\" bIns=\"0\" anchor=\"ctr\" anchorCtr=\"1\"/><a:lstStyle/>" +
				$"<a:p><a:pPr algn=\"ctr\"/><a:r><a:rPr lang=\"en-US\" sz=\"800\"><a:solidFill><a:srgbClr val=\"34414E\"/></a:solidFill><a:latin typeface=\"Tahoma\"/><a:cs typeface=\"Tahoma\"/></a:rPr><a:t>{Esc(text)}</a:t></a:r></a:p></xdr:txBody></xdr:sp>");
		}
	}

	/// <summary>
	/// Draws one bar segment on the cut diagram; hatch replaces the solid fill with a diagonal
	/// pattern, and dashed swaps the white outline for a dashed coloured one.
	/// </summary>
	private static string Rect(int row, int col, double x, double y, double w, double h, string fill, string text, int id, bool dashed, bool hatch)
	{
		// The four light fills listed take the same dark text colour the outlines use; every other
		// fill gets white text; an empty text adds no text body at all.
		var label = text.Length == 0 ? "" :
			$"<xdr:txBody><a:bodyPr wrap=\"none\" lIns=\"0\" tIns=\"0\" rIns=\"0\" bIns=\"0\" anchor=\"ctr\" anchorCtr=\"1\"/><a:lstStyle/>" +
			$"<a:p><a:pPr algn=\"ctr\"/><a:r><a:rPr lang=\"th-TH\" sz=\"800\" b=\"1\"><a:solidFill><a:srgbClr val=\"{(fill is "FFF4D6" or "E3E6EA" or "F4F6F9" or "D3D8DE" ? "34414E" : "FFFFFF")}\"/></a:solidFill><a:latin typeface=\"Tahoma\"/><a:cs typeface=\"Tahoma\"/></a:rPr><a:t>{Esc(text)}</a:t></a:r></a:p></xdr:txBody>";
		// hatched = trimmed or scrapped length (wdUpDiag pattern in drawingML)
		var paint = hatch
			? "<a:pattFill prst=\"wdUpDiag\"><a:fgClr><a:srgbClr val=\"9AA6B2\"/></a:fgClr><a:bgClr><a:srgbClr val=\"EEF1F4\"/></a:bgClr></a:pattFill>"
			: $"<a:solidFill><a:srgbClr val=\"{fill}\"/></a:solidFill>";
		return Anchor(row, col, x, y, w, h,
			$"<xdr:sp macro=\"\" textlink=\"\"><xdr:nvSpPr><xdr:cNvPr id=\"{id + 1}\" name=\"Cut {id}\"/><xdr:cNvSpPr/></xdr:nvSpPr>" +
			$"<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{(long)(w * EmuPerPx)}\" cy=\"{(long)(h * EmuPerPx)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>{paint}" +
			$"<a:ln w=\"9525\"><a:solidFill><a:srgbClr val=\"{(dashed ? "C99A2E" : "FFFFFF")}\"/></a:solidFill>{(dashed ? "<a:prstDash val=\"dash\"/>" : "")}</a:ln></xdr:spPr>{label}</xdr:sp>");
	}

	// oneCellAnchor at the given cell, offset in pixels, with the shape's absolute pixel size.
	private static string Anchor(int row, int col, double x, double y, double w, double h, string shape) =>
		$"<xdr:oneCellAnchor><xdr:from><xdr:col>{col}</xdr:col><xdr:colOff>{(long)(x * EmuPerPx)}</xdr:colOff><xdr:row>{row}</xdr:row><xdr:rowOff>{(long)(y * EmuPerPx)}</xdr:rowOff></xdr:from>" +
		$"<xdr:ext cx=\"{(long)(w * EmuPerPx)}\" cy=\"{(long)(h * EmuPerPx)}\"/>{shape}<xdr:clientData/></xdr:oneCellAnchor>";

	/// <summary>
	/// Column width in characters to pixels at 7 px per character plus 5 px padding, truncated: 120
	/// chars gives 845 px.
	/// </summary>
	private static double Px(double chars) => Math.Truncate(chars * 7 + 5);

	// ——— Print plan ———

	private static Sheet Plan(BomReport report)
	{
		// Cutting-plan table: one row per cut pattern, a totals row, and an unfulfilled-pieces
		// table when any pieces could not be placed.
		var s = new Sheet("Cutting Plan");
		s.Widths = [8, 16, 12, 10, 8, 44, 44, 8, 10, 10, 12, 10];
		Top(s, report, "CUTTING PLAN — แผนตัดเหล็ก");
		var plan = report.Plan;
		// Without a plan the sheet is just the heading and a note, and has no header row, so no
		// frozen pane or print titles.
		if (plan is null) { s.Add(C("", Note)); return s; }
		// A stale plan puts a warning row above the header.
		if (report.PlanStale) s.Add(C("", Warn));
		s.HeaderRow = s.Add(C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head));
		s.Heights[s.HeaderRow.Value] = 30;
		foreach (var p in plan.Patterns)
			s.Add(C(p.Id), C(BarCut.GroupName(p.Group)), C(p.InputMm, Int), C(p.OffcutId is null ? "เส้นใหม่" : "เศษ " + p.OffcutId), C(p.Repeat, Int),
				C(string.Join(" + ", p.Pieces.Select(x => $"{x.Code} {x.LengthMm:#,0}"))), C(string.Join(" | ", p.Pieces.Select(x => $"{x.From:#,0}–{x.To:#,0}"))),
				C(p.Cuts, Int), C(p.TrimMm, Int), C(p.Loss, Int), C(p.Remainder, Int), C(p.Remainder <= 0 ? "–" : p.Kept ? "เก็บ" : "ทิ้ง"));
		// Totals weight cuts by Repeat so they count cuts on every physical bar, and the remainder
		// total is kept plus scrapped length.
		s.Add(C("", TotalText), C(null, TotalText), C(plan.InputMm, TotalInt), C(null, TotalText), C(plan.Patterns.Sum(p => p.Repeat), TotalInt), C(null, TotalText), C(null, TotalText),
			C(plan.Patterns.Sum(p => p.Cuts * p.Repeat), TotalInt), C(plan.TrimMm, TotalInt), C(plan.LossMm, TotalInt), C(plan.KeptMm + plan.ScrapMm, TotalInt), C(null, TotalText));
		if (plan.Unfulfilled.Count > 0)
		{
			s.Blank();
			s.Add(C("", Head), C("", Head), C("", Head), C("", Head));
			foreach (var u in plan.Unfulfilled) s.Add(C(u.Code), C(BarCut.GroupName(u.Group)), C(u.LengthMm, Int), C(u.Id));
		}
		return s;
	}
	private static Sheet Diagram(BomReport report)
	{
		// Each pattern becomes one row whose bar is drawn as stacked rectangles in column B, all
		// at one scale.
		var s = new Sheet("Cut Diagram");
		s.Widths = [30, 120];
		Top(s, report, "CUT DIAGRAM — ภาพแผนตัด");
		var plan = report.Plan;
		if (plan is null) { s.Add(C("", Note)); return s; }
		// Scaling by the longest input bar keeps lengths comparable between rows; the 1 only
		// avoids a zero divisor when there are no patterns.
		var max = plan.Patterns.Count == 0 ? 1 : plan.Patterns.Max(p => p.InputMm);
		var codes = report.Rows.Select(r => r.Code).ToList();
		const double x0 = 4, axisRow = 6;
		foreach (var pt in plan.Patterns)
		{
			var at = s.Add(C($"{pt.Id} · {BarCut.GroupName(pt.Group)}\n{pt.InputMm:#,0} มม. × {pt.Repeat} เส้น{(pt.OffcutId is null ? "" : " (เศษ " + pt.OffcutId + ")")}"));
			s.Heights[at] = 34;
			// Pixels per millimetre, using 96% of the 120-char column: with a 10000 mm longest
			// bar, k ≈ 0.081 and a 6000 mm piece is about 487 px wide.
			var k = Px(120) * .96 / max;
			void Piece(double from, double to, string fill, string text, bool dashed = false, bool hatch = false)
			{
				var x = from * k + x0;
				var w = Math.Max(1, (to - from) * k);
				// Narrow pieces keep only the first word of their label, the narrowest none.
				var label = text.Length == 0 || w >= 52 ? text : w >= 18 ? text.Split(' ')[0] : "";
				// Every rectangle sits 6 px below the row top and is 30 px tall inside the 34 pt
				// row; the shape id comes from the current shape count.
				s.Shapes.Add(Rect(at, 1, x, axisRow, w, 30, fill, label, s.Shapes.Count + 1, dashed, hatch));
			}
			// The backing bar shows through the gaps between pieces; every piece gets a white frame.
			Piece(0, pt.InputMm, "F4F6F9", "");
			// Trim ends are drawn only when the pattern reports trim and settings exist to give
			// the trim lengths.
			if (pt.TrimMm > 0 && report.Settings is { } st)
			{
				if (st.StartTrim > 0) Piece(0, st.StartTrim, "D3D8DE", "", hatch: true);
				if (st.EndTrim > 0) Piece(pt.InputMm - st.EndTrim, pt.InputMm, "D3D8DE", "", hatch: true);
			}
			foreach (var pc in pt.Pieces)
				Piece(pc.From, pc.To, Palette[Math.Max(0, codes.IndexOf(pc.Code)) % Palette.Length], $"{RebarBomDraft.Circled(pc.Code)} {pc.LengthMm:#,0}");
			if (pt.Remainder > 0)
			{
				// The remainder is placed to end where the end trim begins, so it lies between the
				// last piece and the trim.
				var end = pt.InputMm - (report.Settings?.EndTrim ?? 0);
				Piece(end - pt.Remainder, end, pt.Kept ? "FFF4D6" : "E3E6EA", (pt.Kept ? "เก็บ " : "ทิ้ง ") + pt.Remainder.ToString("#,0", CultureInfo.InvariantCulture), dashed: pt.Kept, hatch: !pt.Kept);
			}
		}
		s.Blank();
		s.Add(C("", Note));
		return s;
	}
	private static Sheet Offcuts(BomReport report)
	{
		// Lists existing offcuts from settings with how many this plan uses, then the new
		// remainders each pattern leaves.
		var s = new Sheet("Offcut");
		s.Widths = [16, 18, 12, 10, 14, 30];
		Top(s, report, "OFFCUT — เศษเหล็ก");
		var plan = report.Plan;
		if (plan is null) { s.Add(C("", Note)); return s; }
		s.HeaderRow = s.Add(C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head));
		foreach (var o in report.Settings?.Offcuts ?? [])
		{
			// Use of an existing offcut is the summed Repeat of the patterns cutting from that
			// offcut id.
			var used = plan.Patterns.Where(p => p.OffcutId == o.Id).Sum(p => p.Repeat);
			s.Add(C("เศษเดิม (ใช้ " + used + ")"), C(BarCut.GroupName(o.Group)), C(o.LengthMm, Int), C(o.Quantity, Int), C(o.Id), C(used > 0 ? "จองในแผนนี้ — ยังไม่ได้เบิกจริง" : ""));
		}
		// Kept remainders use Plain style and scrapped ones Note style; the last column compares
		// against the keep threshold, which shows as 0 when settings are missing.
		foreach (var p in plan.Patterns.Where(p => p.Remainder > 0))
			s.Add(C(p.Kept ? "เศษใหม่ เก็บได้" : "เศษทิ้ง", p.Kept ? Plain : Note), C(BarCut.GroupName(p.Group)), C(p.Remainder, Int), C(p.Repeat, Int), C(p.Id), C(p.Kept ? $"≥ {report.Settings?.KeepOffcut ?? 0:#,0} มม." : $"< {report.Settings?.KeepOffcut ?? 0:#,0} มม."));
		return s;
	}
	private static Sheet Settings(BomReport report)
	{
		// Dumps the cut settings: one row per stock length, then kerf and keep-offcut rows and
		// three blank-labelled rows.
		var s = new Sheet("Cut Settings");
		s.Widths = [30, 20, 40];
		Top(s, report, "CUT SETTINGS — ค่าที่ใช้จัดแผน");
		var set = report.Settings;
		if (set is null) { s.Add(C("", Note)); return s; }
		s.Add(C("", Head), C("", Head), C("", Head));
		// A null Available count is shown as unlimited stock instead of a number.
		foreach (var st in set.Stock) s.Add(C(""), C(st.LengthMm, Int), C(st.Available is { } n ? $"มี {n} เส้น ต่อขนาด" : "ไม่จำกัดจำนวน"));
		s.Add(C(""), C(set.Kerf, Int), C(""));
		s.Add(C(""), C(set.KeepOffcut, Int), C(""));
		for (var i = 0; i < 3; i++) s.Add(C(""), C(""), C(""));
		return s;
	}
	private static Sheet Source(BomReport report)
	{
		// Lists every individual bar under its BOM row code, one sheet row per bar.
		var s = new Sheet("Source");
		s.Widths = [7, 10, 40, 6, 8, 10, 8, 6, 12, 12, 18, 16, 12];
		Top(s, report, "SOURCE — เหล็กทุกเส้นจากโมเดล");
		s.HeaderRow = s.Add(C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head));
		foreach (var r in report.Rows)
			foreach (var b in r.Bars)
				s.Add(C(r.Code), C(b.ElementId), C(b.SourceId), C(b.Position + 1, Int), C(b.Mark), C(b.BarType), C(b.Grade), C(b.DiameterMm),
					C(b.ShapeName), b.LengthMm is { } l ? C(Math.Round(l, 1)) : C("-", Warn), C(b.HostCategory), C(b.Host), C(b.Level.Length == 0 ? "ไม่มีชั้น (Unassigned)" : b.Level));
		return s;
	}
	/// <summary>
	/// Every sheet starts with the same three rows: a 24 pt title, a metadata line and a blank row,
	/// so content begins at row index 3.
	/// </summary>
	private static void Top(Sheet s, BomReport report, string title)
	{
		s.Add(C(title, Title));
		s.Heights[s.Rows.Count - 1] = 24;
		// The capture time is formatted with the invariant culture so the day/month order does not
		// follow the machine's locale.
		s.Add(C($"OBTALIX · {report.Project} · {report.Scope} · {report.Captured.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)} · รหัสรายงาน {report.Key}", Note));
		s.Blank();
	}

	// ——— Sheets ———

	private static Sheet Summary(BomReport report)
	{
		// Grand totals, three breakdown tables and, when a plan exists, the cutting-plan figures.
		var s = new Sheet("Summary");
		s.Widths = [28, 14, 14, 14, 40];
		// Each breakdown table is a header row, one row per group and a totals row summing only
		// that table's groups, followed by a blank row.
		void Table(string title, IReadOnlyList<BomSum> sums)
		{
			s.Add(C(title, Head), C("", Head), C("", Head), C("", Head));
			foreach (var t in sums) s.Add(C(t.Name), C(t.Bars, Int), C(t.Metres, Num3), C(t.Kg, Num3));
			s.Add(C("", TotalText), C(sums.Sum(x => x.Bars), TotalInt), C(sums.Sum(x => x.Metres), Total3), C(sums.Sum(x => x.Kg), Total3));
			s.Blank();
		}
		Top(s, report, "REBAR BOM — สรุป");
		var total = RebarBom.Total(report.Rows);
		s.Add(C("", Head), C("", Head));
		s.Add(C(""), C(total.Rows, Int));
		s.Add(C(""), C(total.Bars, Int));
		s.Add(C(""), C(total.Metres, Num3));
		s.Add(C(""), C(total.Kg, Num3));
		// The unmeasured-bars row appears only when some bars lack a length.
		if (total.Unmeasured > 0) s.Add(C("", Warn), C(total.Unmeasured, Int));
		s.Add(C("", Note), C("", Note));
		s.Blank();
		Table("ตามขนาดเหล็ก", RebarBom.BySize(report.Rows));
		Table("ตามชั้น", RebarBom.ByLevel(report.Rows));
		Table("ตามหมวด Host", RebarBom.ByCategory(report.Rows));
		s.Add(C("", Head), C("", Head));
		// Without a plan the summary ends after a single note row under the plan header.
		if (report.Plan is not { } p)
		{
			s.Add(C("", Note));
			return s;
		}
		if (report.PlanStale) s.Add(C("", Warn));
		var demand = BarCut.Demands(report.Rows);
		s.Add(C(""), C(demand.Count, Int));
		// Fulfilled demand is taken as total demand minus unfulfilled pieces.
		s.Add(C(""), C(demand.Count - p.Unfulfilled.Count, Int));
		s.Add(C(p.Unfulfilled.Count > 0 ? "ตัดไม่ได้ (ยาวเกิน/เหล็กไม่พอ)" : "ตัดไม่ได้", p.Unfulfilled.Count > 0 ? Warn : Plain), C(p.Unfulfilled.Count, Int));
		s.Add(C(""), C(p.NewBars, Int));
		// New stock bars are grouped by group and input length, excluding patterns cut from
		// offcuts, and ordered ordinally by group; each line sums the bars used.
		foreach (var g in p.Patterns.Where(p => p.OffcutId is null).GroupBy(p => (p.Group, p.InputMm)).OrderBy(g => g.Key.Group, StringComparer.Ordinal))
			s.Add(C("   " + BarCut.GroupName(g.Key.Group) + " · " + g.Key.InputMm.ToString("#,0") + " มม."), C(g.Sum(p => p.Repeat), Int));
		// Plan lengths are kept in millimetres and shown in metres.
		s.Add(C(""), C(p.FinishedMm / 1000, Num3));
		s.Add(C(""), C(p.InputMm / 1000, Num3));
		s.Add(C(""), C(p.LossMm / 1000, Num3));
		s.Add(C(""), C(p.KeptMm / 1000, Num3));
		s.Add(C(""), C(p.ScrapMm / 1000, Num3));
		s.Add(C(""), C(p.Utilization is { } u ? $"{u:P1}" : ""));
		s.Add(C(""), C(p.Patterns.Count, Int));
		// At most the first five plan problems are listed, in Warn style; with none, the fixed
		// pass text is shown in Plain style.
		s.Add(C(""), C(report.PlanProblems is { Count: > 0 } bad ? string.Join(" · ", bad.Take(5)) : "ผ่าน (ครบทุกชิ้น · สมดุลทุกเส้น · ไม่เกินจำนวนที่มี)", report.PlanProblems is { Count: > 0 } ? Warn : Plain));
		s.Add(C("", Note), C("", Note));
		return s;
	}

	private static Sheet Bbs(BomReport report)
	{
		// One dimension column per letter, at least three, sized to the row with the most
		// dimensions.
		var letters = Math.Max(3, report.Rows.Count == 0 ? 3 : report.Rows.Max(r => r.Dims.Count));
		var widths = new List<double> { 7, 8, ShapeColWidth, 12, 6 };
		widths.AddRange(Enumerable.Repeat(8.0, letters));
		widths.AddRange([11, 8, 11, 11, 8, 11, 22, 26, 30]);
		// Column layout: five fixed columns with the shape in column C, the dimension columns,
		// then nine more.
		var s = new Sheet("BBS") { Widths = widths };
		Top(s, report, "BAR BENDING SCHEDULE — REBAR BOM");
		var heads = new List<Cell> { C("", Head), C("", Head), C("", Head), C("", Head), C("", Head) };
		for (int i = 0; i < letters; i++) heads.Add(C(RebarBom.Letter(i) + "\nมม.", Head));
		heads.AddRange([C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head), C("", Head)]);
		s.HeaderRow = s.Add(heads.ToArray());
		s.Heights[s.HeaderRow.Value] = 30;
		foreach (var r in report.Rows)
		{
			// The shape cell stays null so only the drawing occupies it.
			var cells = new List<Cell> { C(r.Code), C(string.Join(", ", r.Marks)), C(null), C(r.BarType + (r.Grade.Length > 0 ? " · " + r.Grade : "")), C(r.DiameterMm) };
			for (int i = 0; i < letters; i++) cells.Add(i < r.Dims.Count ? C(Math.Round(r.Dims[i]), Int) : C(""));
			cells.Add(C(RebarBom.Hooks(r)));
			cells.Add(C(r.Quantity, Int));
			// Without a single cut length, a min–max range in metres is shown when a minimum
			// exists, otherwise a dash.
			cells.Add(r.EachMm is { } each ? C(each / 1000, Num3) : C(r.MinMm > 0 ? $"{r.MinMm / 1000:0.000}–{r.MaxMm / 1000:0.000}" : "–"));
			// When some bars were unmeasured, total length and weight fall back to text with the
			// measured part only, in Warn style.
			cells.Add(r.TotalM is { } tt ? C(tt, Num3) : C($"บางส่วน {r.MeasuredM:0.000}", Warn));
			cells.Add(C(r.KgPerM, Num3));
			cells.Add(r.Kg is { } kg ? C(kg, Num3) : C($"บางส่วน {r.MeasuredKg:0.000}", Warn));
			// Only the first six hosts are named, followed by a count of the rest.
			cells.Add(C(string.Join(", ", r.Hosts.Take(6)) + (r.Hosts.Count > 6 ? $" +{r.Hosts.Count - 6}" : "")));
			cells.Add(C(string.Join(", ", r.Levels)));
			cells.Add(r.Warnings.Count > 0 ? C(string.Join(" · ", r.Warnings), Warn) : C(""));
			var at = s.Add(cells.ToArray());
			// Every row is the shape height so its drawing has the room Outline scales it into;
			// the shapes anchor in column index 2 of this row.
			s.Heights[at] = ShapeRowHeight;
			s.Shapes.AddRange(Outline(r, at, 2, ShapeColWidth, ShapeRowHeight, s.Shapes.Count + 1));
		}
		var bt = RebarBom.Total(report.Rows);
		var totals = new List<Cell> { C("", TotalText) };
		// Filling 5 + letters styled empties after the label puts Bars under the quantity column,
		// then metres and kilograms under their own columns: with three letters, Bars lands in
		// column J.
		for (int i = 1; i < 5 + letters + 1; i++) totals.Add(C(null, TotalText));
		totals.AddRange([C(bt.Bars, TotalInt), C(null, TotalText), C(bt.Metres, Total3), C(null, TotalText), C(bt.Kg, Total3)]);
		s.Add(totals.ToArray());
		s.Blank();
		s.Add(C("", Note));
		return s;
	}

	/// <summary>
	/// A value with its cellXfs style index; SheetXml picks the cell type from the value's runtime
	/// type.
	/// </summary>
	private sealed record Cell(object? Value, int Style = Plain);

	/// <summary>
	/// In-memory sheet that the builders fill and SheetXml and Write render.
	/// </summary>
	private sealed class Sheet
	{
		public Sheet(string name)
		{
			Name = name;
			Rows = new List<List<Cell>>();
			Heights = new Dictionary<int, double>();
			Widths = new List<double>();
			Shapes = new List<string>();
		}

		public string Name { get; }
		public List<List<Cell>> Rows { get; }
		/// <summary>
		/// Custom row heights in points, keyed by zero-based row index.
		/// </summary>
		public Dictionary<int, double> Heights { get; }
		public List<double> Widths { get; set; }
		/// <summary>
		/// Zero-based index of the row to freeze below and repeat when printing; null means
		/// neither.
		/// </summary>
		public int? HeaderRow { get; set; }
		/// <summary>
		/// Finished oneCellAnchor XML strings, joined into the sheet's drawing part.
		/// </summary>
		public List<string> Shapes { get; }

		/// <summary>
		/// Returns the new row's zero-based index, which callers use as a Heights key, HeaderRow
		/// and shape anchor row.
		/// </summary>
		public int Add(params Cell[] cells)
		{
			Rows.Add(cells.ToList());
			return Rows.Count - 1;
		}

		/// <summary>
		/// An empty row still writes a row element with no cells, which leaves a visible gap.
		/// </summary>
		public void Blank() => Rows.Add(new List<Cell>());
	}
}
