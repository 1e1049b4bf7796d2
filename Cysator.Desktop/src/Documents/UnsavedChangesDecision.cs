/*
 * Three possible answers; Cancel is the zero value and so the default.
 */
namespace Cysator.Desktop.Documents;

public enum UnsavedChangesDecision
{
    Cancel,
    Save,
    Discard
}
