using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Obtalix.Core.Language;
using Serilog;

namespace Obtalix.Revit.App;

/// <summary>Switches the OBTALIX ribbon tab between Thai and English at once: panel titles,
/// button texts and tooltips, plus the switch button itself.
///
/// The choice is kept in a small file and read again at the next start.</summary>
internal static class LanguageRibbon
{
    /// <summary>
    /// Used as the tab name, the tab lookup key and the settings folder name, so all three stay in
    /// step.
    /// </summary>
    private const string Tab = "OBTALIX";

    /// <summary>Panels and items captured with the text they were built with.
    ///
    /// Switching back must restore exactly what was there, so the text captured here is
    /// the record of the original (Thai) ribbon.</summary>
    private static readonly List<(RibbonPanel Panel, string Title)> Panels = [];
    /// <summary>
    /// Also holds sub-items of pulldown buttons, so they switch language too.
    /// </summary>
    private static readonly List<(RibbonItem Item, string Name, string Tip)> Items = [];

    /// <summary>The switch button and the panel holding it. The button's text follows the
    /// language.</summary>
    private static Autodesk.Windows.RibbonButton? _switch;
    private static Autodesk.Windows.RibbonPanelSource? _switchPanel;

    /// <summary>
    /// Resolves to %AppData%\OBTALIX\Revit\language.txt, holding only the language code.
    /// </summary>
    private static string Store => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Tab, "Revit", "language.txt");

    /// <summary>Pick the language (the stored choice, or the host's own language on first run),
    /// then capture the ribbon on the first Idling and apply it.
    ///
    /// Idling fires on every refresh — capture exactly once.</summary>
    public static void Start(UIControlledApplication application)
    {
        // A stored choice wins; the host language is used only when no readable choice exists.
        UiLanguages.Current = Read()
            ?? UiLanguages.FirstRun(application.ControlledApplication.Language.ToString());
        void Capture(object? sender, IdlingEventArgs e)
        {
            // Unsubscribe first: Idling fires repeatedly and capturing twice would duplicate every
            // entry.
            application.Idling -= Capture;
            try
            {
                // Capture must run before the first Apply so the recorded text is the host-built
                // text, not already-translated text.
                LanguageRibbon.Capture(application);
                Apply(UiLanguages.Current);
                // The switch button is added later, once the dispatcher is idle.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new Action(() =>
                    {
                        // AddSwitch reaches the ribbon through Autodesk.Windows, not the Revit
                        // API, so it waits for ApplicationIdle; Apply runs again to label the new
                        // button.
                        try { AddSwitch(); Apply(UiLanguages.Current); }
                        catch (Exception ex) when (ex is InvalidOperationException
                            or NullReferenceException or ArgumentException)
                        { Log.Warning(ex, "Language switch"); }
                    }));
            }
            catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException
                or ArgumentException or Autodesk.Revit.Exceptions.ApplicationException)
            {
                Log.Warning(ex, "Language ribbon");
            }
        }
        application.Idling += Capture;
    }

    private static UiLanguage? Read()
    {
        try
        {
            if (!System.IO.File.Exists(Store)) return null;
            // A missing or unreadable file means first run; read errors are swallowed so startup
            // never fails on them.
            return UiLanguages.Parse(System.IO.File.ReadAllText(Store));
        }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static void Save(UiLanguage language)
    {
        try
        {
            // The folder may not exist yet on first save.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Store)!);
            System.IO.File.WriteAllText(Store, UiLanguages.Code(language));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // A failed save only logs; the switch still applies for this session.
            Log.Warning(ex, "Language: the choice could not be kept");
        }
    }

    /// <summary>Record every panel and item as the host built it — run once, before the
    /// first switch. See <see cref="Items"/>.</summary>
    private static void Capture(UIControlledApplication application)
    {
        foreach (var panel in application.GetRibbonPanels(Tab))
        {
            // Falls back to the panel Name when Title is empty, so an untitled panel is restored
            // with a stable value.
            Panels.Add((panel, string.IsNullOrEmpty(panel.Title) ? panel.Name : panel.Title));

            foreach (var item in panel.GetItems())
            {
                // A null tooltip is stored as empty so it can be written back.
                Items.Add((item, item.ItemText, item.ToolTip ?? ""));

                if (item is PulldownButton pullDown)
                    foreach (var sub in pullDown.GetItems())
                        Items.Add((sub, sub.ItemText, sub.ToolTip ?? ""));
            }
        }
    }

    /// <summary>Repaint the whole OBTALIX ribbon in one language.</summary>
    private static void Apply(UiLanguage language)
    {
        var w = RibbonWords.English;

        foreach (var (panel, encoded) in Panels)
            try { panel.Title = w.Panel(encoded, language); }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Log.Warning(ex, "Language: panel {Title}", encoded); }

        foreach (var (item, encoded, encodedTip) in Items)
        {
            // Only English looks up a translation, keyed by the item's internal Name; Thai always
            // restores the captured text.
            var word = language == UiLanguage.English
                       && w.Items.TryGetValue(item.Name, out var hit) ? hit : null;
            try
            {
                // Items with no English entry keep their captured text.
                item.ItemText = word?.Text ?? encoded;    // English falls back to the captured text
                item.ToolTip = word?.Tip ?? encodedTip;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Log.Warning(ex, "Language: {Name}", item.Name); }
        }

        // Null until AddSwitch has run, so the first Apply skips the button.
        if (_switch is { } sw)
        {
            sw.Text = language == UiLanguage.English
                ? (w.Items.TryGetValue("ObtalixLanguage", out var x) ? x.Text : "Language\nEnglish")
                : "ภาษา\nไทย";
            sw.ToolTip = language == UiLanguage.English
                ? (w.Items.TryGetValue("ObtalixLanguage", out var tip) ? tip.Tip : "")
                : "สลับแท็บ OBTALIX ระหว่างภาษาไทยกับอังกฤษ — เปลี่ยนทันที · หน้าต่างที่เปิดใหม่ตามภาษาที่เลือก";
            sw.LargeImage = Switch(language, size: 32);
            sw.Image = Switch(language, size: 16);
        }
        // Retitles the switch panel only if capture found panels on the tab.
        if (Panels.Count > 0 && _switchPanel is { } sp)
        {
            sp.Title = language == UiLanguage.English ? "Language" : "ภาษา(Language)";
        }
    }

    /// <summary>Adds the switch button in its own panel on the OBTALIX tab.
    ///
    /// Panel title and button both stay short so the ribbon never clips them.</summary>
    private static void AddSwitch()
    {
        var tab = Autodesk.Windows.ComponentManager.Ribbon?.Tabs
            .FirstOrDefault(t => t.Title == Tab || t.Id == Tab);
        // No tab found means no switch button; Apply then leaves _switch untouched.
        if (tab is null) return;

        _switch = new Autodesk.Windows.RibbonButton
        {
            Id = "ObtalixLanguage",
            Size = Autodesk.Windows.RibbonItemSize.Large,
            Orientation = Orientation.Vertical,
            ShowText = true,
            ShowImage = true,
            CommandHandler = new Press(),
        };
        _switchPanel = new Autodesk.Windows.RibbonPanelSource { Title = "ภาษา(Language)" };
        _switchPanel.Items.Add(_switch);
        // Built through Autodesk.Windows because the Revit API panel list cannot carry this custom
        // command handler.
        tab.Panels.Add(new Autodesk.Windows.RibbonPanel { Source = _switchPanel });
    }

    /// <summary>A toggle icon: "EN" and "TH" above a track whose thumb sits on the side of the
    /// current language. Small sizes draw the track alone.</summary>
    private static System.Windows.Media.Imaging.BitmapSource Switch(UiLanguage language, int size)
    {
        var v = new System.Windows.Media.DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            var ink = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A));
            var grey = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA8, 0xA8, 0xA8));
            var english = language == UiLanguage.English;
            // Scale against the 32-pixel design: at 16, s is 0.5.
            var s = size / 32.0;

            System.Windows.Media.FormattedText Word(string text, bool on) => new(
                text, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal,
                    on ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold,
                    System.Windows.FontStretches.Normal),
                9 * s, on ? ink : grey, 1.0);

            var track = new System.Windows.Rect(3 * s, 17 * s, 26 * s, 12 * s);
            // Thumb centre sits half a track height in from the end, on the left for English and
            // the right for Thai.
            var thumb = english ? track.Left + track.Height / 2 : track.Right - track.Height / 2;

            // Below 24 pixels the 9-point words would be too small to read, so only the track is
            // drawn.
            if (size >= 24)
            {
                var en = Word("EN", english);
                var th = Word("TH", !english);
                dc.DrawText(en, new System.Windows.Point(1 * s, 2 * s));
                dc.DrawText(th, new System.Windows.Point(size - 1 * s - th.Width, 2 * s));
            }
            else
            {
                // No room for words: the thumb alone says where the switch is.
                track = new System.Windows.Rect(1, 4, size - 2, size - 8);
            }

            // Recomputed because the small-size branch replaces the track.
            thumb = english ? track.Left + track.Height / 2 : track.Right - track.Height / 2;
            dc.DrawRoundedRectangle(System.Windows.Media.Brushes.White,
                new System.Windows.Media.Pen(ink, 1.5 * System.Math.Max(1, s)), track, track.Height / 2, track.Height / 2);
            dc.DrawEllipse(ink, null, new System.Windows.Point(thumb, track.Y + track.Height / 2),
                track.Height / 2 - 2.5 * System.Math.Max(0.6, s), track.Height / 2 - 2.5 * System.Math.Max(0.6, s));
        }
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(v);
        // Frozen so the bitmap can be shared with the ribbon without thread affinity.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Switch button command: flips the language, keeps the choice and repaints the
    /// ribbon.</summary>
    private sealed class Press : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so the change event is never raised.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            UiLanguages.Current = UiLanguages.Other(UiLanguages.Current);
            // Saved before Apply so the choice is kept even if repainting fails.
            Save(UiLanguages.Current);
            try { Apply(UiLanguages.Current); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or Autodesk.Revit.Exceptions.ApplicationException)
            { Log.Warning(ex, "Language: switch"); }
        }
    }
}
