/*
 * Kinds of stored estimate rows; Root shares Element's value 0.
 */
namespace Cysator.Desktop.ImportViewer;

public enum StoredEstimateRowKind
{
    Element,
    Position,
    Measurement,
    Resource,
    Subtotal,
    Root = Element
}
