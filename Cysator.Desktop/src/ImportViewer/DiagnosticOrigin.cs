/*
 * Marks a diagnostic as Source or Semantic; Source is the default value.
 */
using Avalonia;
using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

public enum DiagnosticOrigin
{
    Source,
    Semantic
}
