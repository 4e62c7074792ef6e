/*
 * Shows a RebarScene in a Viewport3D held by this Border. The lights sit in their own visual, and
 * Show replaces only the content visual's model group, built from tubes, boxes, prisms,
 * colour-grouped facets and labels. Every camera change goes through Aim, which places the camera
 * from yaw, pitch, distance and target. Left-button drag and the wheel change those values, and a
 * right-button release calls Fit. Show calls Fit only until a scene has been framed once, so later
 * scenes keep the user's view.
 */
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Obtalix.Core.Rebar;

namespace Obtalix.Ui.Rebar;

/// <summary>
/// The rebar previews' 3D view: draws a <see cref="RebarScene"/> (bars as tubes, boxes, prisms,
/// facets and labels) in a viewport the user orbits with the left button and zooms with the wheel.
/// </summary>
/// <remarks>
/// The scene frame is Z up. A new scene keeps the user's rotation and zoom; only the first scene,
/// or <see cref="Fit"/>, frames the camera on the scene.
/// </remarks>
public sealed class Rebar3DView : Border
{
    /// <summary>
    /// Vertices per ring of a tube segment: each segment gets 2 × 10 positions and 20 triangles.
    /// </summary>
    private const int Sides = 10;

    private readonly Viewport3D _viewport = new() { ClipToBounds = true };
    /// <summary>
    /// The visual whose Content Show swaps; the lights stay in a separate visual.
    /// </summary>
    private readonly ModelVisual3D _content = new();
    private readonly PerspectiveCamera _camera = new() { FieldOfView = 40, UpDirection = new Vector3D(0, 0, 1) };
    private RebarScene? _scene;
    /// <summary>
    /// Set by the first Fit that finds a scene; after that, Show leaves the camera alone.
    /// </summary>
    private bool _fitted;
    /// <summary>
    /// Yaw and pitch are in degrees, distance in scene units; Fit resets yaw and pitch to -55 and
    /// 28.
    /// </summary>
    private double _yaw = -55, _pitch = 28, _distance = 1000;
    private Point3D _target;
    /// <summary>
    /// Last mouse position while the left button is down; null when no drag is in progress.
    /// </summary>
    private Point? _drag;

    public Rebar3DView()
    {
        _viewport.Camera = _camera;
        // The lights live in their own visual, so replacing the content group does not remove
        // them.
        _viewport.Children.Add(new ModelVisual3D
        {
            Content = new Model3DGroup
            {
                Children =
                {
                    new AmbientLight(Color.FromRgb(110, 110, 110)),
                    new DirectionalLight(Color.FromRgb(180, 180, 180), new Vector3D(-0.4, 0.6, -1)),
                    new DirectionalLight(Color.FromRgb(90, 90, 90), new Vector3D(0.5, -0.3, 0.4)),
                },
            },
        });
        _viewport.Children.Add(_content);

        // A transparent background lets the border take mouse input where no model is hit.
        Background = Brushes.Transparent;
        Child = _viewport;
        MinHeight = 200;
        Cursor = Cursors.SizeAll;
        var host = this;
        // Capturing the mouse keeps the drag going outside the view and makes sure the button-up
        // arrives.
        host.MouseLeftButtonDown += (_, e) => { _drag = e.GetPosition(host); host.CaptureMouse(); };
        host.MouseLeftButtonUp += (_, _) => { _drag = null; host.ReleaseMouseCapture(); };
        host.MouseMove += (_, e) =>
        {
            if (_drag is not { } from) return;
            var at = e.GetPosition(host);
            // 0.4 degrees per pixel: dragging 50 px to the right turns yaw by -20 degrees.
            _yaw -= (at.X - from.X) * 0.4;
            // Pitch stops short of the poles, where the up direction would flip.
            _pitch = Math.Clamp(_pitch + (at.Y - from.Y) * 0.4, -85, 85);
            // Moving the anchor makes each event apply only the movement since the previous one.
            _drag = at;
            Aim();
        };
        host.MouseWheel += (_, e) =>
        {
            // Only the sign of Delta counts. Each notch scales distance by 0.9 or 1/0.9, so one
            // notch in and one out cancel.
            _distance *= e.Delta > 0 ? 0.9 : 1 / 0.9;
            Aim();
        };
        host.MouseRightButtonUp += (_, _) => Fit();
    }

    /// <summary>What the window places: the view itself.</summary>
    public FrameworkElement Element => this;

    /// <summary>Draws <paramref name="scene"/> in place of the last one; null clears the view.</summary>
    public void Show(RebarScene? scene)
    {
        // Kept for Fit, which frames on this scene's frame box.
        _scene = scene;
        var group = new Model3DGroup();
        if (scene is not null)
        {
            foreach (var tube in scene.Tubes) group.Children.Add(Tube(tube));
            foreach (var box in scene.Boxes) Box(group, box);
            // Prisms and Labels may be null and count as empty; Tubes and Boxes are enumerated
            // directly.
            foreach (var prism in scene.Prisms ?? []) Prism(group, prism);
            // Grouping by colour makes one mesh and one material per colour rather than one per
            // facet.
            if (scene.Facets is { Count: > 0 } facets)
                foreach (var byColour in facets.GroupBy(f => f.Colour))
                {
                    var mesh = new MeshGeometry3D();
                    foreach (var (a, b, c, _) in byColour) Triangle(mesh, P(a), P(b), P(c));
                    group.Children.Add(Model(mesh, byColour.Key));
                }
            // Label size follows the scene's frame diagonal, so text keeps a similar share of the
            // view on any scene size.
            foreach (var (at, text, colour) in scene.Labels ?? []) group.Children.Add(Label(at, text, colour, Extent(scene)));
        }
        _content.Content = group;
        if (!_fitted) Fit();
    }

    /// <summary>Frames the camera on the scene from the default viewing angle.</summary>
    public void Fit()
    {
        // With no scene, _fitted stays false, so the next Show with a scene frames it.
        if (_scene is null) return;
        _fitted = true;
        var min = P(_scene.FrameMin);
        var max = P(_scene.FrameMax);
        // The camera orbits the centre of the scene's frame box.
        _target = new Point3D((min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2);
        _yaw = -55;
        _pitch = 28;
        // The distance puts the frame's bounding sphere inside the field of view.
        var radius = Math.Max(Extent(_scene) / 2, 1);
        // With a 40° field of view, sin 20° ≈ 0.342. A frame diagonal of 3000 gives radius 1500
        // and distance ≈ 1500 / 0.342 × 1.1 ≈ 4824.
        _distance = radius / Math.Sin(_camera.FieldOfView / 2 * Math.PI / 180) * 1.1;
        Aim();
    }

    private void Aim()
    {
        var yaw = _yaw * Math.PI / 180;
        var pitch = _pitch * Math.PI / 180;
        // Unit vector from the camera toward the target: the opposite of the direction from the
        // target out to the camera at this yaw and pitch.
        var look = new Vector3D(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch)) * -1;
        // The camera sits _distance from the target, and LookDirection ends exactly at the target.
        _camera.Position = _target - look * _distance;
        _camera.LookDirection = look * _distance;
        // Both clip planes scale with distance, keeping a far/near ratio of 100000 until the near
        // plane reaches its floor of 0.1.
        _camera.NearPlaneDistance = Math.Max(_distance / 1000, 0.1);
        _camera.FarPlaneDistance = _distance * 100;
    }

    /// <summary>
    /// Length of the frame box diagonal.
    /// </summary>
    private static double Extent(RebarScene scene) => (P(scene.FrameMax) - P(scene.FrameMin)).Length;

    private static Point3D P(FrPt p) => new(p.X, p.Y, p.Z);

    /// <summary>A bar: a circle of diameter D swept along the polyline, joined at each bend.</summary>
    private static GeometryModel3D Tube(RebarTube tube)
    {
        var mesh = new MeshGeometry3D();
        var path = tube.Path.Select(P).ToList();
        // A closed path with at least three points gets its first point repeated at the end, so a
        // segment closes the loop.
        if (tube.Closed && path.Count > 2) path.Add(path[0]);
        // The radius is at least 0.5, so a bar with D under 1 is still drawn 1 unit thick.
        var radius = Math.Max(tube.D / 2, 0.5);
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var axis = path[i + 1] - path[i];
            // A zero-length segment has no direction to normalize and is skipped.
            if (axis.Length < 1e-9) continue;
            axis.Normalize();
            // Any vector not along the axis gives the ring's plane.
            var side = Vector3D.CrossProduct(axis, Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
            side.Normalize();
            // axis, side and up are mutually perpendicular unit vectors; side and up span the
            // ring's plane.
            var up = Vector3D.CrossProduct(axis, side);
            var start = mesh.Positions.Count;
            // Each step adds matching vertices at both segment ends; the offset also serves as the
            // outward normal for smooth shading.
            for (var k = 0; k < Sides; k++)
            {
                var angle = 2 * Math.PI * k / Sides;
                var offset = side * (Math.Cos(angle) * radius) + up * (Math.Sin(angle) * radius);
                mesh.Positions.Add(path[i] + offset);
                mesh.Positions.Add(path[i + 1] + offset);
                mesh.Normals.Add(offset);
                mesh.Normals.Add(offset);
            }
            for (var k = 0; k < Sides; k++)
            {
                // a and b are ring point k at the start and end; c and d are the next ring point,
                // wrapping with % Sides (k = 9 gives c = start). The two triangles make one side
                // quad.
                int a = start + 2 * k, b = a + 1, c = start + 2 * ((k + 1) % Sides), d = c + 1;
                mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(c); mesh.TriangleIndices.Add(b);
                mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(c); mesh.TriangleIndices.Add(d);
            }
        }
        return Model(mesh, tube.Colour);
    }

    /// <summary>An axis-aligned box between the two corners, with its twelve edges when asked.</summary>
    private static void Box(Model3DGroup group, RebarBox box)
    {
        var a = P(box.A);
        var b = P(box.B);
        var corners = new Point3D[8];
        // Bit 0 picks X, bit 1 picks Y, bit 2 picks Z from A or B; corner 5 (binary 101) is (B.X,
        // A.Y, B.Z).
        for (var i = 0; i < 8; i++)
            corners[i] = new Point3D((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z);
        var mesh = new MeshGeometry3D();
        // Each face lists its four corners in order around the face, split below into triangles
        // 0-1-2 and 0-2-3.
        int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        foreach (var f in faces)
        {
            Triangle(mesh, corners[f[0]], corners[f[1]], corners[f[2]]);
            Triangle(mesh, corners[f[0]], corners[f[2]], corners[f[3]]);
        }
        group.Children.Add(Model(mesh, box.Colour));
        if (!box.Edges) return;
        // Edge alpha is at least 140, so edges stay visible on a faint box while keeping its hue.
        var edge = Color.FromArgb(Math.Max(box.Colour.A, (byte)140), box.Colour.R, box.Colour.G, box.Colour.B);
        // Edges are open two-point tubes 1/400 of the box diagonal thick, at least 1.
        var thickness = Math.Max((b - a).Length / 400, 1);
        // The twelve pairs of corners whose indices differ in exactly one bit.
        int[][] edges = [[0, 1], [2, 3], [4, 5], [6, 7], [0, 2], [1, 3], [4, 6], [5, 7], [0, 4], [1, 5], [2, 6], [3, 7]];
        foreach (var e in edges)
            group.Children.Add(Tube(new RebarTube([Fr(corners[e[0]]), Fr(corners[e[1]])], thickness, false, edge)));
    }

    /// <summary>A member: its cross-section extruded from Y0 to Y1, sides and both caps.</summary>
    private static void Prism(Model3DGroup group, RebarPrism prism)
    {
        var section = prism.Section;
        // A section with fewer than three points has no area, and nothing is drawn.
        if (section.Count < 3) return;
        var mesh = new MeshGeometry3D();
        // Each section point's X and Z, placed by prism.Point at the Y0 end and at the Y1 end.
        var low = section.Select(s => P(prism.Point(s.X, prism.Y0, s.Z))).ToList();
        var high = section.Select(s => P(prism.Point(s.X, prism.Y1, s.Z))).ToList();
        for (var i = 0; i < section.Count; i++)
        {
            // j wraps to 0 so the last side joins the first.
            var j = (i + 1) % section.Count;
            Triangle(mesh, low[i], low[j], high[j]);
            Triangle(mesh, low[i], high[j], high[i]);
        }
        // The caps are triangulated in the section's own X–Z plane; the high cap uses reversed
        // winding so the two caps face opposite ways.
        foreach (var (i, j, k) in Ears(section.Select(s => new Point(s.X, s.Z)).ToList()))
        {
            Triangle(mesh, low[i], low[j], low[k]);
            Triangle(mesh, high[i], high[k], high[j]);
        }
        group.Children.Add(Model(mesh, prism.Colour));
        if (!prism.Edges) return;
        // Edges take the body colour at 60 % brightness with alpha 200.
        var edge = Color.FromArgb(200, (byte)(prism.Colour.R * 0.6), (byte)(prism.Colour.G * 0.6), (byte)(prism.Colour.B * 0.6));
        // Edge tubes are 1/500 of the prism length thick, at least 1, drawn as closed rings at
        // both ends.
        var thickness = Math.Max(Math.Abs(prism.Y1 - prism.Y0) / 500, 1);
        foreach (var ring in new[] { low, high })
            group.Children.Add(Tube(new RebarTube(ring.Select(Fr).ToList(), thickness, true, edge)));
    }

    /// <summary>Ear-clipping triangulation of a simple polygon, as index triples.</summary>
    private static IEnumerable<(int, int, int)> Ears(IReadOnlyList<Point> polygon)
    {
        // Indices of vertices not yet clipped away.
        var left = Enumerable.Range(0, polygon.Count).ToList();
        double area = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var (p, q) = (polygon[i], polygon[(i + 1) % polygon.Count]);
            // Shoelace sum, twice the signed area; its sign gives the winding that every ear must
            // share.
            area += p.X * q.Y - q.X * p.Y;
        }
        var turn = Math.Sign(area);
        // Caps the number of passes at n². If a pass finds no ear, the loop only ends when the cap
        // runs out, and the leftover vertices yield a triangle only if exactly three remain.
        var guard = polygon.Count * polygon.Count;
        while (left.Count > 3 && guard-- > 0)
        {
            for (var n = 0; n < left.Count; n++)
            {
                // Three consecutive remaining vertices, with b the candidate ear tip; indices wrap
                // around the list.
                int a = left[(n + left.Count - 1) % left.Count], b = left[n], c = left[(n + 1) % left.Count];
                // A corner turning against the polygon's winding is reflex and cannot be an ear.
                // With zero area, turn is 0 and only collinear triples pass.
                if (Math.Sign(Cross(polygon[a], polygon[b], polygon[c])) != turn) continue;
                // Any other remaining vertex inside or on the candidate triangle rules it out.
                if (left.Any(o => o != a && o != b && o != c && Inside(polygon[o], polygon[a], polygon[b], polygon[c]))) continue;
                yield return (a, b, c);
                // The tip is removed, and the scan restarts from the first remaining vertex.
                left.RemoveAt(n);
                break;
            }
        }
        if (left.Count == 3) yield return (left[0], left[1], left[2]);
    }

    /// <summary>
    /// Twice the signed area of abc; positive when c lies left of a→b.
    /// </summary>
    private static double Cross(Point a, Point b, Point c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static bool Inside(Point p, Point a, Point b, Point c)
    {
        double d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
        // Inside unless the three signs include both a negative and a positive; points on an edge
        // count as inside.
        return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
    }

    /// <summary>Text on an upright card at the point, facing the default view.</summary>
    private static GeometryModel3D Label(FrPt at, string text, Color colour, double sceneSize)
    {
        // The font size only fixes the text's aspect ratio; the card's world size comes from
        // sceneSize.
        var block = new TextBlock { Text = text, Foreground = new SolidColorBrush(colour), FontSize = 24 };
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var height = Math.Max(sceneSize / 40, 1);
        // With sceneSize 4000, height is 100; text measuring 120 × 32 then gives a width of 375.
        var width = height * Math.Max(block.DesiredSize.Width, 1) / Math.Max(block.DesiredSize.Height, 1);
        var origin = P(at);
        // The card lies in the X–Z plane, running along +X and up along +Z. Texture V = 0 at the
        // top keeps the text upright.
        var mesh = new MeshGeometry3D
        {
            Positions =
            {
                origin, origin + new Vector3D(width, 0, 0),
                origin + new Vector3D(width, 0, height), origin + new Vector3D(0, 0, height),
            },
            TextureCoordinates = { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) },
            TriangleIndices = { 0, 1, 2, 0, 2, 3 },
        };
        // The same brush on the back face makes the card visible from behind, where the text reads
        // mirrored.
        var material = new DiffuseMaterial(new VisualBrush(block));
        return new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    private static FrPt Fr(Point3D p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Vertices are never shared between triangles, so each triangle shades flat.
    /// </summary>
    private static void Triangle(MeshGeometry3D mesh, Point3D a, Point3D b, Point3D c)
    {
        var start = mesh.Positions.Count;
        mesh.Positions.Add(a);
        mesh.Positions.Add(b);
        mesh.Positions.Add(c);
        mesh.TriangleIndices.Add(start);
        mesh.TriangleIndices.Add(start + 1);
        mesh.TriangleIndices.Add(start + 2);
    }

    /// <summary>Both faces painted, so translucent boxes and open tubes show from either side.</summary>
    private static GeometryModel3D Model(MeshGeometry3D mesh, Color colour)
    {
        var material = new DiffuseMaterial(new SolidColorBrush(colour));
        // Frozen once built; the mesh can no longer be changed after this.
        mesh.Freeze();
        return new GeometryModel3D(mesh, material) { BackMaterial = material };
    }
}
