/*
 * States the import viewer screen can be in.
 */
namespace Cysator.Desktop.ImportViewer;

public enum ImportViewerScreenState
{
    Empty,
    Loading,
    Ready,
    ReadyWithWarnings,
    PartialPositions,
    NoPositions,
    SemanticImportFailed,
    FileReadError,
    /// <summary>
    /// Alias with Empty's value 0, so the two compare equal.
    /// </summary>
    NoFile = Empty
}
