using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Obtalix.Revit.App.Commands;

// Maps between view-plane coordinates (millimetres, the same space the drawn sheets live in) and
// screen pixels, using the open view's own zoom corners and window rectangle. Live, not cached: Revit
// gives this view no resized event, so the rectangle is re-read whenever the screen is mapped. Also
// keeps hit-testing honest after the camera moves.
internal sealed class ViewScreen
{
    private readonly UIView _open;
    private readonly View _view;
    private XYZ _right;
    private XYZ _up;
    private IList<XYZ> _corners;

    // The drawing area in screen pixels. Empty when the rectangle cannot be read, so callers decline
    // rather than guess.
    public Rect Area { get; private set; }

    private ViewScreen(UIView open, View view)
    {
        _open = open;
        _view = view;
        _right = view.RightDirection;
        _up = view.UpDirection;
        _corners = open.GetZoomCorners();
        Area = Read() ?? Rect.Empty;
    }

    // Re-reads the window rectangle; an orbit or a resize changes it, and a zoom does not.
    public Rect Now()
    {
        Rect? area = Read();
        // A failed read keeps the last good rectangle, so a brief failure does not blank out Area.
        if (area is { } r)
        {
            Area = r;
        }

        return Area;
    }

    private Rect? Read()
    {
        try
        {
            Rectangle rect = _open.GetWindowRectangle();

            // Rect takes a width and a height, so they are derived from the edges. Example: Left
            // 100 and Right 900 give a width of 800.
            return new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Null for a view that is not open or not navigable as a plan; a perspective view is not a plan.
    public static ViewScreen? Of(UIDocument ui, View view)
    {
        // Only a perspective 3D view is refused here. Orthographic 3D views and all other view
        // types go on to the open-view lookup.
        if (view is not View3D threeD || !threeD.IsPerspective)
        {
            UIView? open = ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);

            if (open is not null)
            {
                return new ViewScreen(open, view);
            }
        }

        return null;
    }

    // Screen pixels for a point given in millimetres, with its height in feet. Null where the point
    // cannot be placed.
    public System.Windows.Point? ToScreen(double xMm, double yMm, double zFeet)
    {
        (XYZ origin, double width, double height) = Zoom();
        // A collapsed zoom rectangle would divide by zero, so the point is declined.
        if (Math.Abs(width) < 1e-9 || Math.Abs(height) < 1e-9)
        {
            return null;
        }

        XYZ d = new XYZ(Feet(xMm), Feet(yMm), zFeet) - origin;

        // Revit's Y axis points up while screen Y points down, so the vertical offset is
        // subtracted from the bottom edge. Example: with a height of 40 ft and an area 400 px
        // tall, a point 10 ft up the view lands 100 px above the bottom.
        return new System.Windows.Point(Area.Left + (d.DotProduct(_right) / width * Area.Width),
                                        Area.Bottom - (d.DotProduct(_up) / height * Area.Height));
    }

    // Millimetres at a screen location, on the level plane.
    public (double X, double Y) FromScreen(System.Windows.Point screen)
    {
        (XYZ origin, double width, double height) = Zoom();
        // This is the inverse of ToScreen. The point is found on the plane through the lower zoom
        // corner, then slid along the view direction onto the level plane. A zero-width or zero-height
        // Area gives infinities or NaN here, because unlike ToScreen nothing checks for it.
        XYZ point = origin
                  + (_right * ((screen.X - Area.Left) / Area.Width * width))
                  + (_up * ((Area.Bottom - screen.Y) / Area.Height * height));

        XYZ toward = _right.CrossProduct(_up);
        double level = _view.IsValidObject && _view.GenLevel is { } genLevel ? genLevel.Elevation : 0.0;
        if (Math.Abs(toward.Z) > 1e-9)
        {
            point -= toward * ((point.Z - level) / toward.Z);
        }

        return (UnitUtils.ConvertFromInternalUnits(point.X, UnitTypeId.Millimeters),
                UnitUtils.ConvertFromInternalUnits(point.Y, UnitTypeId.Millimeters));
    }

    // The visible area in view axes: its bottom-left corner, width and height in feet.
    private (XYZ Origin, double Width, double Height) Zoom()
    {
        // The rectangle is re-read before every mapping, so that pixel offsets match the current
        // window.
        Now();

        try
        {
            // The view's own axes, so a north other than north-up still maps the right way: two corners
            // alone carry no direction, only a width and a height.
            if (_view.IsValidObject)
            {
                XYZ right = _view.RightDirection;
                XYZ up = _view.UpDirection;
                _right = right;
                _up = up;
            }
        }
        catch (Exception)
        {
            // The cached axes serve.
        }

        try
        {
            _corners = _open.GetZoomCorners();
        }
        catch (Exception)
        {
            // The cached corners serve.
        }

        // GetZoomCorners returns two corners, so index 0 is taken as the minimum and index 1 as
        // the maximum.
        XYZ min = _corners[0];
        XYZ max = _corners[1];

        return (min, (max - min).DotProduct(_right), (max - min).DotProduct(_up));
    }

    private static double Feet(double mm)
    {
        return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
    }
}
