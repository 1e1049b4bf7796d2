/*
 * A keyed store for working estimates, where the nullable result of TryGetWorking leaves room for
 * a key with nothing saved.
 */
using Cysator.Domain;

namespace Cysator.Persistence;

public interface IEstimateStore
{
    void SaveWorking(string key, WorkingEstimate working);

    WorkingEstimate? TryGetWorking(string key);
}
