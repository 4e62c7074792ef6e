// Stand-in for Revit (the host), which can't be had here: buffers hold what is written to them;
// drawing them is Revit's graphics engine, so a flush only checks the buffers are ready.
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D;

public partial interface IDirectContext3DServer : IExternalServer
{
    string GetApplicationId();
    string GetSourceId();
    bool UsesHandles();
    bool UseInTransparentPass(View view);
    Outline GetBoundingBox(View view);
    bool CanExecute(View view);
    void RenderScene(View view, DisplayStyle displayStyle);
}

[Flags]
public enum VertexFormatBits { Position = 1, PositionNormal = 3, PositionColored = 5, PositionNormalColored = 7 }

public enum PrimitiveType { PointList = 0, LineList = 1, TriangleList = 2 }

public partial class VertexFormat(VertexFormatBits bits)
{
    public VertexFormatBits Bits { get; } = bits;
}

public partial class EffectInstance(VertexFormatBits bits)
{
    public VertexFormatBits Bits { get; } = bits;
}

public partial class VertexPositionColored(XYZ position, ColorWithTransparency color)
{
    public XYZ Position { get; } = position;
    public ColorWithTransparency Color { get; } = color;
    public static int GetSizeInFloats() => 4;
}

public partial class VertexPositionNormalColored(XYZ position, XYZ normal, ColorWithTransparency color)
{
    public XYZ Position { get; } = position;
    public XYZ Normal { get; } = normal;
    public ColorWithTransparency Color { get; } = color;
    public static int GetSizeInFloats() => 7;
}

public partial class IndexLine(int index0, int index1)
{
    internal (int, int) Indices { get; } = (index0, index1);
    public static int GetSizeInShortInts() => 2;
}

public partial class IndexTriangle(int index0, int index1, int index2)
{
    internal (int, int, int) Indices { get; } = (index0, index1, index2);
    public static int GetSizeInShortInts() => 3;
}

/// A buffer of a fixed size in its units (floats or short ints) that a stream fills while mapped.
public abstract partial class Buffer<T>(int size)
{
    internal readonly List<T> Items = new();
    internal int Size { get; } = size;
    internal bool IsMapped { get; private set; }
    protected int Used { get; set; }

    public void Map(int size)
    {
        if (size > Size) throw new Autodesk.Revit.Exceptions.ArgumentException("The mapped size is larger than the buffer.");
        Items.Clear();
        Used = 0;
        IsMapped = true;
    }

    public void Unmap() => IsMapped = false;

    internal void Add(T item, int units)
    {
        if (!IsMapped) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
        if (Used + units > Size) throw new Autodesk.Revit.Exceptions.ArgumentException("The buffer is full.");
        Used += units;
        Items.Add(item);
    }
}

public partial class VertexBuffer(int sizeInFloats) : Buffer<object>(sizeInFloats)
{
    public VertexStreamPositionColored GetVertexStreamPositionColored() => new(this);
    public VertexStreamPositionNormalColored GetVertexStreamPositionNormalColored() => new(this);
}

public partial class IndexBuffer(int sizeInShortInts) : Buffer<object>(sizeInShortInts)
{
    public IndexStreamLine GetIndexStreamLine() => new(this);
    public IndexStreamTriangle GetIndexStreamTriangle() => new(this);
}

public partial class VertexStreamPositionColored(VertexBuffer buffer)
{
    public void AddVertex(VertexPositionColored vertex) => buffer.Add(vertex, VertexPositionColored.GetSizeInFloats());
}

public partial class VertexStreamPositionNormalColored(VertexBuffer buffer)
{
    public void AddVertex(VertexPositionNormalColored vertex) => buffer.Add(vertex, VertexPositionNormalColored.GetSizeInFloats());
}

public partial class IndexStreamLine(IndexBuffer buffer)
{
    public void AddLine(IndexLine line) => buffer.Add(line, IndexLine.GetSizeInShortInts());
}

public partial class IndexStreamTriangle(IndexBuffer buffer)
{
    public void AddTriangle(IndexTriangle triangle) => buffer.Add(triangle, IndexTriangle.GetSizeInShortInts());
}

public static partial class DrawContext
{
    // Only the opaque pass is run here.
    public static bool IsTransparentPass() => false;

    public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
        VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
    {
        if (vertexBuffer.IsMapped || indexBuffer.IsMapped)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A mapped buffer cannot be drawn.");
        // Only these counts are checked and nothing is drawn. The vertex format, effect, start and
        // primitive count go unused here, whereas Revit draws primitiveCount primitives from start
        // with that format and effect.
        if (vertexCount > vertexBuffer.Items.Count || indexCount > indexBuffer.Items.Count * (primitiveType == PrimitiveType.TriangleList ? 3 : 2))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The counts are larger than the buffers hold.");
    }
}
