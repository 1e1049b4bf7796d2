/*
 * Two possible answers, Cancel or Continue; Cancel is the default zero value.
 */
namespace Cysator.Desktop.Documents;

public enum SaveImportGapDecision
{
    Cancel,
    Continue
}
