namespace Cysator.Domain;

/// Evaluates arithmetic in OCR'd quantities such as "(4,00+3,00+3,00)*1,15";
/// only positive results are accepted.
public static class QuantityExpression
{
    public static bool TryEvaluate(string text, out decimal value)
    {
        value = 0m;
        // The out value is reset to zero on failure so callers never see a partial or negative
        // result.
        if (!CysatorSafeArithmeticExpression.TryEvaluate(text, out value) || value <= 0m)
        {
            value = 0m;
            return false;
        }

        return true;
    }
}
