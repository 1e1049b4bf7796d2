namespace Cysator.Persistence;

/// <summary>
/// Controlled I/O fault injection for write-failure tests without
/// touching the real filesystem from the test side. Production
/// store constructor leaves both hooks null; only the test factory injects them.
/// </summary>
public sealed class DocumentStoreIoFaultInjector
{
    /// <summary>Invoked before creating each file inside a `<id>.writing/` directory. Argument: the file's full path.</summary>
    public Action<string>? BeforeCreateFile { get; set; }

    /// <summary>Invoked before the atomic publish `Directory.Move(writing, final)`. Arguments: writing path, final path.</summary>
    public Action<string, string>? BeforeMoveDirectory { get; set; }
}
