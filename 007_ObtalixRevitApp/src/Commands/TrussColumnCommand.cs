using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;
using Obtalix.Core.Truss;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

//Places truss columns: the sizes are set in a modeless window, the places are clicked in plan or taken
//from existing columns, a preview follows every change, and Apply builds the members as assemblies.
public sealed class TrussColumnCommand : CommandBase
{
	protected override string CommandName => "Truss Column";

	private static Session _open;

	protected override Result Run(ExternalCommandData commandData)
	{
		UIDocument ui = commandData.Application.ActiveUIDocument;
		Document document = ui?.Document;

		if (document is null || document.IsFamilyDocument)
		{
			Tell("Open a model first, then try again", MessageKind.Info);
			return Result.Cancelled;
		}

		//click it again and the window is still there. A window for some other model is closed first;
		//then we reopen here.
		if (_open is { IsOpen: true })
		{
			// The same model gets the window it already has; another model's window is closed, and
			// a new session is started below.
			if (_open.IsOn(document)) { _open.Activate(); return Result.Succeeded; }
			_open.Close();
		}

		// The session is kept statically, so it outlives this command call while the modeless
		// window stays open.
		_open = new(CommandName, ui, commandData.Application.MainWindowHandle);
		_open.Start();

		return Result.Succeeded;
	}

	/// <summary>A built column's assembly name: its shape, its size and its height.</summary>
	internal static string AssemblyName(TrussColumnSpec spec, TrussColumnPlace place) =>
		$"Truss Column {spec.Shape} {spec.WidthMm:0}{(spec.Shape == TrussShape.Triangle ? "" : $"x{spec.DepthMm:0}")} H{place.Height:0}";

	[DllImport("user32.dll", SetLastError = false)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SetForegroundWindow(IntPtr window);

	//one open window for one model: the settings window, the picks in the model and the preview
	private sealed class Session
	{
		private readonly string _name;
		private readonly UIDocument _ui;
		private readonly IntPtr _revit;
		private readonly Document _document;
		private readonly TrussColumnWindow _window;
		private readonly StructurePreview _preview;
		private bool _closed;

		private readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(250) };

		public Session(string name, UIDocument ui, IntPtr revit)
		{
			_name = name;
			_ui = ui;
			_revit = revit;
			_document = ui.Document;

			Kept kept = Kept.Load();

			_window = new(
				kept.Spec ?? new(TrussShape.Rectangle, 400, 400, 0, TrussLacing.Zigzag, true, 600, 8, 200, 200, null, null, 0, 0, null, null, null, true, TrussStep.None),
				kept.Standards(),
				RevitFraming.Customs(_document),
				RevitTrussColumn.Levels(_document),
				revit
			);

			_preview = StructurePreview.Start(_document);

			// The timer is stopped on its first tick, so one burst of changes draws once, 250 ms
			// after the last change.
			_redraw.Tick += (_, _) => { _redraw.Stop(); Run(Draw); };

			_window.Changed += () =>
			{
				Kept.SaveSpec(_window.Spec);
				// Stop and Start restart the 250 ms wait on every change, so the preview is drawn
				// only after the user pauses.
				_redraw.Stop();
				_redraw.Start();
			};

			_window.SaveStandard += (string standard) =>
			{
				Kept.SaveStandard(standard, _window.Spec);
				// The list is reloaded from the file, so the window shows what was actually stored
				// and selects the new name.
				_window.SetStandards(Kept.Load().Standards(), standard);
				_window.SetStatus($"Standard \"{standard}\" saved");
			};

			_window.DeleteStandard += (string standard) =>
			{
				Kept.DeleteStandard(standard);
				_window.SetStandards(Kept.Load().Standards(), null);
				_window.SetStatus($"Standard \"{standard}\" deleted");
			};

			_window.PickMore += () => Pick();

			_window.Apply += () => Run(Apply);

			_window.Closed += () =>
			{
				_closed = true;
				_redraw.Stop();
				// The preview is stopped on Revit's side, and the view is refreshed only if the
				// model is still open, so the last solids don't stay on screen.
				RevitTask.Current.Run(_name, _ => { _preview.Stop(); if (_document.IsValidObject) _ui.RefreshActiveView(); });
			};
		}

		public bool IsOpen => !_closed;

		/// <summary>
		/// A closed document is no longer a valid object, and this check is made before it is
		/// compared, so a window left from a closed model never counts as on this one.
		/// </summary>
		public bool IsOn(Document document) => _document.IsValidObject && _document.Equals(document);

		public void Activate() => _window.Activate();

		public void Close() => _window.Close();

		public void Start() => Pick(first: true);

		//work on Revit's side, only while the document is still open
		private void Run(Action work)
		{
			RevitTask.Current.Run(_name, _ =>
			{
				if (!_document.IsValidObject) return;

				try
				{
					work();
				}
				catch (Exception error) when (error is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException or ArgumentException)
				{
					Log.Warning(error, "Truss Column failed");
					_window.SetStatus($"Not done — {error.Message}", true);
				}
			});
		}

		//the choice bar: click points, pick existing columns or skip; cancelling it closes the window on
		//the first round and goes back to it otherwise
		private void Pick(bool first = false)
		{
			if (!first) _window.Hide();

			PickBar bar = new("TrussColumn", _name, "Place the columns: click points in plan · pick existing columns (their location, height, rotation) · or skip", false, _revit);
			bool chosen = false;

			// Every button and Cancel go through here, so whichever fires first wins; a second
			// click, or the Cancel that closing the bar may raise, does nothing.
			void Chosen(Action work) { if (chosen) return; chosen = true; bar.Close(); work(); }

			bar.Add("Click points in plan", () => Chosen(() => RevitTask.Current.Run(_name, _ => Done(first, Points))));
			bar.Add("Pick existing columns", () => Chosen(() => RevitTask.Current.Run(_name, _ => Done(first, Replace))));
			// Skip runs straight away because it doesn't touch the model; the two pick ways are
			// queued to Revit's side, where Selection calls are allowed.
			bar.Add("Skip", () => Chosen(() => Done(first, () => (null, null, null))));

			// On the first round the window was never shown, so cancelling closes it and ends the
			// session; later rounds show the window again with its sites unchanged.
			bar.Cancel += () => Chosen(() => { if (first) _window.Close(); else Back(null, null, null); });

			bar.Show();
		}

		//runs the chosen way of picking with Revit in front; a pick left without a result offers the
		//choice again
		private void Done(bool first, Func<(IReadOnlyList<TrussColumnSite> Sites, string Way, string Failure)> way)
		{
			// The pick bar and the window can hold focus, and Revit must be in front for the
			// user's clicks to reach the view.
			SetForegroundWindow(_revit);

			try
			{
				(IReadOnlyList<TrussColumnSite> sites, string gotten, string failure) = way();
				Back(sites, gotten, failure);
			}
			catch (Exception error) when (error is Autodesk.Revit.Exceptions.OperationCanceledException or Again)
			{
				Pick(first);
			}
			catch (Autodesk.Revit.Exceptions.InvalidOperationException error)
			{
				Back(null, null, "Can't click in this view — open a plan view and try again (" + error.Message + ")");
			}
		}

		//the window shown again with what the pick gave, if anything
		private void Back(IReadOnlyList<TrussColumnSite> sites, string way, string why)
		{
			if (_closed) return;
			_window.Show();
			_window.Activate();
			if (sites is not null) _window.SetSites(sites, way ?? "");
			if (why is not null) _window.SetStatus(why, true);
		}

		//clicking in plan: as many points as the user likes, in millimetres
		private (IReadOnlyList<TrussColumnSite> Sites, string Way, string Failure) Points()
		{
			WorkPlane();
			List<FrPt> points = Many("Click the column points in plan (as many as you like) · Finish when done", n =>
				P(_ui.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints | ObjectSnapTypes.Nearest | ObjectSnapTypes.Intersections | ObjectSnapTypes.Centers, $"Truss Column — click point {n + 1} · Esc/Finish = done"))
			);

			return (points.Select((p, i) => new TrussColumnSite($"Point {i + 1}", p.X, p.Y, null, null, null, null)).ToList(), $"clicked in plan · {points.Count} point(s)", null);
		}

		/// <summary>
		/// Revit's internal units are feet, and the layout works in millimetres; 1 ft = 304.8 mm,
		/// so a point at X = 2 ft becomes 609.6 mm.
		/// </summary>
		private static FrPt P(XYZ p) => new(p.X * 304.8, p.Y * 304.8, p.Z * 304.8);

		//existing columns: one at a time; a second pick of the same element is taken once
		private (IReadOnlyList<TrussColumnSite> Sites, string Way, string Failure) Replace()
		{
			HashSet<long> taken = [];

			List<TrussColumnSite> sites = [.. Many("Pick existing columns (one at a time) · Finish when done · their location, height, rotation taken — the columns are kept", n =>
				(FamilyInstance) _document.GetElement(_ui.Selection.PickObject(ObjectType.Element, new Columns(), $"Truss Column — pick column {n + 1} · Esc/Finish = done"))
				).Where(c => taken.Add(c.Id.Value)).Select(c => RevitTrussColumn.Site(_document, c))];

			return (sites, $"at existing columns · {sites.Count}", null);
		}

		//picks one after another until Revit's pick is ended
		private List<T> Many<T>(string prompt, Func<int, T> pick)
		{
			List<T> taken = [];
			//Finish and Cancel both end Revit's pick with an Esc; only Cancel throws the picks away
			PickBar bar = new("TrussColumn", _name, prompt, true, _revit);
			bool cancelled = false;
			bar.Finish += () => RevitPickKeys.Cancel(_revit);

			bar.Cancel += () =>
			{
				cancelled = true;
				RevitPickKeys.Cancel(_revit);
			};

			bar.Show();

			try
			{
				// Each pick runs until Revit throws OperationCanceledException, which the Esc from
				// Finish or Cancel causes; that exception only ends the loop, so the points picked
				// so far are kept.
				while (true) { try { taken.Add(pick(taken.Count)); } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; } }
			}
			finally
			{
				bar.Close();
			}

			// An empty or cancelled pick throws Again, and Done catches it to offer the choice bar
			// again instead of handing an empty list back to the window.
			if (cancelled || taken.Count == 0) throw new Again();

			return taken;
		}

		//a pick that ended without a result — the choice is offered again
		private sealed class Again : Exception;

		//a point pick needs a work plane: a view without one gets one at its own level, or the level under zero
		private void WorkPlane()
		{
			View view = _ui.ActiveView;

			// A view that already has a sketch plane needs nothing; sheets are left alone too.
			if (view.SketchPlane is not null || view is ViewSheet) return;

			// A view without its own level, such as a section, gets the level under elevation 0.
			Level level = view.GenLevel ?? RevitTruss.LevelUnder(_document, 0);

			using Transaction work = new(_document, "Truss Column: work plane");
			work.Start();
			view.SketchPlane = SketchPlane.Create(_document, level.Id);
			work.Commit();
		}

		//the preview: every member of every placed column as a solid, coloured by its role
		private void Draw()
		{
			if (!_document.IsValidObject) return;

			List<(XYZ A, XYZ B, XYZ C, XYZ NA, XYZ NB, XYZ NC, ColorWithTransparency Colour)> view = [];

			if (!_closed && _window.Places.Count > 0)
				foreach (TrussWorldPiece piece in TrussColumnLayout.World(_window.Spec, _window.Places))
				{
					TrussSection section = _window.Spec.Part(piece.Piece.Role);
					System.Windows.Media.Color colour = TrussWindow.Colour(piece.Piece.Role);
					// The last argument is transparency, and 0 draws the solid opaque.
					ColorWithTransparency fill = new((uint) colour.R, (uint) colour.G, (uint) colour.B, 0);

					foreach ((FrPt A, FrPt B, FrPt C) in FramingProfiles.Solid(section.Section, piece.CutA, piece.CutB, piece.Out, piece.Across))
					{
						// Back from millimetres to Revit's feet: 609.6 mm / 304.8 = 2 ft.
						XYZ P(FrPt p) => new(p.X / 304.8, p.Y / 304.8, p.Z / 304.8);
						XYZ a = P(A), b = P(B), c = P(C);
						XYZ normal = (b - a).CrossProduct(c - a);
						// A degenerate triangle has a cross product near zero, and it can't be
						// normalized; +Z stands in so the preview still gets a unit normal.
						normal = normal.GetLength() < 1e-12 ? XYZ.BasisZ : normal.Normalize();
						view.Add((a, b, c, normal, normal, normal, fill));
					}
				}

			_preview.ShowSolid(view);
			_ui.RefreshActiveView();
		}

		//builds the columns at the valid places: the members in one transaction, the assembly names in a
		//second, both in one group so Ctrl+Z undoes the whole run
		private void Apply()
		{
			TrussColumnSpec spec = _window.Spec;

			// Places that fail the layout check for their height are dropped quietly, and only the
			// rest are built and counted.
			List<TrussColumnPlace> placed = [.. _window.Places.Where(p => TrussColumnLayout.Check(spec, p.Height).Count == 0)];

			if (placed.Count == 0) { _window.SetStatus("No locations picked — press Pick locations", true); return; }

			Stopwatch clock = Stopwatch.StartNew();
			// A shared stamp for this run is passed to Make, so everything built together can be
			// told apart from earlier runs.
			string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

			TrussSpec lattice = spec.AsTruss();
			List<string> missing = [];
			int members;
			IReadOnlyList<(AssemblyInstance Instance, int Column)> installed;

			using (TransactionGroup group = new(_document, "Truss Column"))
			{
				group.Start();

				using (Transaction work = new(_document, "Truss Column"))
				{
					work.Start();
					FailureHandlingOptions failures = work.GetFailureHandlingOptions();
					// Warnings are handled by the preprocessor during the member build, so they
					// don't interrupt a run that places many elements.
					failures.SetFailuresPreprocessor(new FootingRebarMaker.QuietWarnings(_name));
					work.SetFailureHandlingOptions(failures);
					Dictionary<TrussRole, FamilySymbol> symbols = [];

					foreach (TrussRole role in Enum.GetValues<TrussRole>())
					{
						FamilySymbol symbol = RevitTruss.Symbol(_document, lattice.Part(role));

						// A role with no loadable section is left out of the dictionary, so its
						// members aren't built; the name goes into the status message.
						if (symbol is not null) symbols[role] = symbol;
						else missing.Add($"no section for {TrussColumnWindow.PartName(role)}");
					}

					(members, installed) = RevitTruss.Make(_document, lattice, TrussColumnLayout.World(spec, placed), symbols, stamp);
					work.Commit();
				}

				// Naming is its own transaction after the members are committed, so it runs on
				// assemblies that already exist.
				using (Transaction names = new(_document, "Truss Column: assembly names"))
				{
					names.Start();
					RevitTruss.NameAssemblies(_document, installed, i => AssemblyName(spec, placed[i]));
					names.Commit();
				}

				// Assimilate merges both transactions into one undo entry named "Truss Column", so
				// Ctrl+Z undoes the whole run.
				group.Assimilate();
			}

			// The spec is saved again after a build, so a later session starts from the sizes that
			// were last applied.
			Kept.SaveSpec(spec);
			foreach (string problem in RevitTruss.Problems) Log.Warning("Truss Column: {Problem}", problem);
			Log.Information("Truss Column: {Columns} column(s), {Members} member(s) in {Ms} ms",
				placed.Count, members, clock.ElapsedMilliseconds
			);

			_window.SetSites([], "");
			_preview.ShowSolid([]);
			_ui.RefreshActiveView();

			_window.SetStatus(
				$"Created {placed.Count} column(s) · {members:#,0} pieces · {installed.Count} assembly(ies)" +
				(missing.Count > 0 ? " · skipped " + string.Join(" · ", missing) : "") +
				" · Ctrl+Z undoes it all",
				missing.Count > 0
			);
		}

		//only columns can be picked
		private sealed class Columns : ISelectionFilter
		{
			public bool AllowElement(Element element) => RevitTrussColumn.IsColumn(element);

			public bool AllowReference(Reference reference, XYZ position) => false;
		}
	}

	//the settings last kept — one file in the user's application data: the spec, and the standards saved
	//under names
	private sealed class Kept
	{
		private static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "truss-column.json");

		public TrussColumnSpec Spec { get; set; }

		public IReadOnlyList<(string Name, TrussColumnSpec Spec)> Standards() => [.. Saved.Select(s => (s.Name, s.Spec))];

		public static Kept Load()
		{
			try
			{
				// A missing file, or one that deserializes to null, falls through to the defaults,
				// the same as an unreadable file.
				if (System.IO.File.Exists(File) && JsonSerializer.Deserialize<Kept>(System.IO.File.ReadAllText(File)) is Kept kept) return kept;
			}
			catch (Exception error) when (error is IOException or JsonException or NotSupportedException)
			{
				Log.Warning(error, "Truss Column: settings not read");
			}

			return new();
		}

		private void Save()
		{
			//a first run writes too, on a folder nothing has made
			try
			{
				// CreateDirectory does nothing if the folder is already there, so it is safe to
				// call on every save.
				Directory.CreateDirectory(Path.GetDirectoryName(File));
				System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this));
			}
			catch (IOException error)
			{
				Log.Warning(error, "Truss Column: settings not kept");
			}
		}

		//the sizes, kept as they are used — a re-load puts back what the user had set
		public static void SaveSpec(TrussColumnSpec spec)
		{
			// Each save reads the file first, so the saved standards are kept when only the spec
			// changes.
			Kept kept = Load(); kept.Spec = spec; kept.Save();
		}

		//the sizes kept under a name; a standard already saved under the name is replaced
		public static void SaveStandard(string name, TrussColumnSpec spec)
		{
			Kept kept = Load();
			// Names are compared exactly, so the same name in a different case counts as another
			// standard.
			kept.Saved.RemoveAll(standard => standard.Name == name);
			kept.Saved.Add(new(name, spec));
			kept.Spec = spec;
			kept.Save();
		}

		//a standard removed by name; the current sizes stay
		public static void DeleteStandard(string name)
		{
			Kept kept = Load();
			kept.Saved.RemoveAll(standard => standard.Name == name);
			kept.Save();
		}

		public List<KeptStandard> Saved { get; set; } = [];
	}

	//a standard is stored by name with its sizes
	private sealed record KeptStandard(string Name, TrussColumnSpec Spec);
}
