using MelraNo.Core.Updates;

namespace MelraNo.Ui.Services;

/// <summary>
/// In-place update installer contract consumed by the UI (Account page) without the shared Blazor
/// project taking a reference to the host project. Consumers must allow for no implementation being
/// registered.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>True when an installer is available on this host.</summary>
    bool Available { get; }

    /// <summary>
    /// Downloads and verifies the <paramref name="declared"/> release and launches its installer,
    /// reporting progress and returning the outcome.
    /// </summary>
    Task<UpdateInstallResult> InstallAsync(
        ClientRelease declared,
        IProgress<int>? progress = null,
        CancellationToken ct = default);
}
