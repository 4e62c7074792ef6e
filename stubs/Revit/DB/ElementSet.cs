// Stand-in for Revit (the host), which can't be had here: only what the parts call.
using System.Collections;

namespace Autodesk.Revit.DB;

public partial class ElementSet : IEnumerable
{
    private readonly List<Element> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Insert(Element element) => _items.Add(element);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class Element
{
}

public partial class ElementArray : IEnumerable
{
    private readonly List<Element> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public void Append(Element element) => _items.Add(element);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
