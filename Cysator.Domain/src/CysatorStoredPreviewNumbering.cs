// Read-only mapping-preview structure numbering state: root, child and
// position numbers, counted per parent number.
namespace Cysator.Domain;

/// <summary>
/// Hands out hierarchical numbers as strings. One instance keeps all counters, so the numbers
/// depend on the order of calls.
/// </summary>
public sealed class CysatorStoredPreviewNumbering
{
    private int _rootDzial;

    private readonly Dictionary<string, int> _children = new(StringComparer.Ordinal);

    public string NextRootDzial()
    {
        return (++_rootDzial).ToString();
    }

    public string NextChildDzial(string parentLp)
    {
        return NextNested(parentLp);
    }

    public string NextPozycja(string parentLp)
    {
        return NextNested(parentLp);
    }

    public string NextOrphanPozycja()
    {
        return NextPozycja("poz");
    }

    private string NextNested(string parentLp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parentLp);

        // Child sections and positions share one counter per parent: under "1" a child gets "1.1"
        // and a following position gets "1.2". Orphan positions count under "poz", giving "poz.1".
        _children[parentLp] = _children.GetValueOrDefault(parentLp) + 1;
        return parentLp + "." + _children[parentLp];
    }
}
