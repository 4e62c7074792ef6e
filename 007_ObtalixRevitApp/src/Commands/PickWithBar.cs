using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// A Revit pick that says what to pick AND how to finish.
///
/// Bare PickObject says nothing: the user sees Revit's status line and no idea
/// how to finish a multi-pick. This shows a bar with the prompt beside the
/// pick.
///
/// The bar is a modeless COMPANION: the pick — which blocks this thread —
/// handles the keys, and the bar's buttons forward to Revit's own finish and
/// cancel.
/// </summary>
internal static class PickWithBar
{
    public static IList<Reference> Many(UIDocument ui, IntPtr revit, ISelectionFilter filter,
        string icon, string title, string prompt)
        => With(revit, icon, title, prompt, many: true,
            () => ui.Selection.PickObjects(ObjectType.Element, filter, prompt));

    public static Reference One(UIDocument ui, IntPtr revit, ISelectionFilter filter,
        string icon, string title, string prompt)
        => With(revit, icon, title, prompt, many: false,
            () => ui.Selection.PickObject(ObjectType.Element, filter, prompt));

    /// <summary>
    /// The bar is shown before the blocking pick starts and is closed in finally, so it disappears
    /// on finish, on cancel and when the pick throws because it was cancelled.
    /// </summary>
    private static T With<T>(IntPtr revit, string icon, string title, string prompt,
        bool many, Func<T> pick)
    {
        // The many flag tells the bar whether a Finish action applies.
        var bar = new PickBar(icon, title, prompt, many, revit);
        // The bar's Finish and Cancel are passed on to Revit's window, where
        // the running pick receives them.
        bar.Finish += () => RevitPickKeys.Finish(revit);
        bar.Cancel += () => RevitPickKeys.Cancel(revit);
        bar.Show();
        try
        {
            return pick();
        }
        finally
        {
            bar.Close();
        }
    }
}
