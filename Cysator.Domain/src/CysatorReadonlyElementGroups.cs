namespace Cysator.Domain;

/// <summary>
/// Builds the element tree from the flat element list. An element becomes a child of the nearest
/// earlier element with a lower level; an element with no such ancestor is a root. Walking the
/// result depth-first gives the elements in file order (pre-order, roots first).
/// </summary>
public static class CysatorReadonlyElementGroups
{
    public static IReadOnlyList<CysatorReadonlyElementNode> Build(IReadOnlyList<CysatorReadonlyElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var roots = new List<Draft>();
        // The open ancestors, from the root down to the latest element.
        var path = new List<Draft>();
        foreach (var element in elements)
        {
            var draft = new Draft(element);
            while (path.Count > 0 && path[^1].Element.Level >= element.Level)
                path.RemoveAt(path.Count - 1);

            if (path.Count == 0)
                roots.Add(draft);
            else
                path[^1].Children.Add(draft);

            path.Add(draft);
        }

        return roots.Select(r => r.Freeze()).ToArray();
    }

    private sealed class Draft(CysatorReadonlyElement element)
    {
        public CysatorReadonlyElement Element { get; } = element;

        public List<Draft> Children { get; } = new();

        public CysatorReadonlyElementNode Freeze() => new(Element, Children.Select(c => c.Freeze()).ToArray());
    }
}
