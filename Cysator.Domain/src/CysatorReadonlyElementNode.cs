namespace Cysator.Domain;

/// <summary>One element in the element tree, with its sub-elements in file order.</summary>
public sealed class CysatorReadonlyElementNode
{
    public CysatorReadonlyElementNode(CysatorReadonlyElement element, IReadOnlyList<CysatorReadonlyElementNode> children)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(children);
        Element = element;
        Children = children.ToArray();
    }

    public CysatorReadonlyElement Element { get; }

    public IReadOnlyList<CysatorReadonlyElementNode> Children { get; }
}
