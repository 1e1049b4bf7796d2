using Cysator.Licensing;

namespace Cysator.Desktop.Licensing;

/// <summary>Fixed machine identity for tests.</summary>
public sealed class FixedMachineGuidSource(string value) : IMachineGuidSource
{
    /// <summary>
    /// Always returns the same value, so the device hash is identical on every run.
    /// </summary>
    public string? Read() => value;
}
