/*
 * Contract for an engine that computes a CalculationResult from a working estimate and its
 * settings.
 */
using Cysator.Domain;

namespace Cysator.Calculation;

public interface ICalculationEngine
{
    CalculationResult Calculate(WorkingEstimate working, CalculationSettings settings);
}
