namespace Cysator.Reporting;

using Cysator.Calculation;
using Cysator.Domain;

/// <summary>Renders a transient working estimate into a non-CYSATOR output.</summary>
public interface IReportRenderer
{
    /// <summary>User-visible output format.</summary>
    string FormatName { get; }

    /// <summary>Renders one immutable snapshot without writing local files.</summary>
    ReportRenderOutcome Render(WorkingEstimate working, CalculationResult calculation);
}
