namespace Cysator.Licensing;

/// <summary>The time source for licence evaluation and token renewal.</summary>
public interface ILicenseClock
{
    DateTimeOffset UtcNow { get; }
}

public sealed class SystemLicenseClock : ILicenseClock
{
    public static SystemLicenseClock Instance { get; } = new();

    private SystemLicenseClock()
    {
    }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>A clock that always reads the same instant, for tests.</summary>
public sealed class FixedLicenseClock(DateTimeOffset utcNow) : ILicenseClock
{
    public DateTimeOffset UtcNow { get; } = utcNow;
}
