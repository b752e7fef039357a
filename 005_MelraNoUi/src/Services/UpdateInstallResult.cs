using MelraNo.Cloud;
using MelraNo.Cloud.Versions;
using MelraNo.Core.Installer;
using MelraNo.Core.Updates;

namespace MelraNo.Ui.Services;

/// <summary>
/// What the install step did with a downloaded
/// release — the verify-then-apply outcome, with no UI talk in it.
/// A closed hierarchy so callers switch on the case instead of
/// comparing strings: the concrete cases sit alongside their payload
/// records further down in this file, the same nesting the
/// <see cref="RemoteConfigResult"/> hierarchy uses.
/// </summary>
public abstract record UpdateInstallResult
{
    /// <summary>
    /// The private constructor closes the hierarchy, because only records nested inside this one
    /// can reach it. No other type can add a case, so a switch over Applying, NothingToDo, Refused
    /// and Failed covers every outcome. A new outcome has to be added here, and each caller's
    /// switch then needs a matching arm.
    /// </summary>
    private UpdateInstallResult()
    {
    }

    /// <summary>
    /// The release was verified and handed to the installer, which is
    /// now working on it. The install step's own job is done from the
    /// moment this leaves — the installer owns the app's lifetime from
    /// here (it kills the app when it runs, so nothing this step could
    /// still do would be seen).
    /// </summary>
    public sealed record Applying : UpdateInstallResult;

    /// <summary>The installed version is already the one on offer.</summary>
    public sealed record NothingToDo : UpdateInstallResult;

    /// <summary>
    /// The release did not survive the local pin — tampered or not one
    /// the hookup trusts. The payload says why; nothing
    /// was applied, and the ready state keeps its one-tap install.
    /// </summary>
    /// <param name="Reason">The verdict the pin reached.</param>
    public sealed record Refused(UpdatePinVerdict Reason) : UpdateInstallResult;

    /// <summary>
    /// The install step itself could not happen — the platform had no
    /// working installer, or the package could not be written.
    /// </summary>
    /// <param name="Code">Stable machine-readable code, mirroring
    /// <see cref="UpdateDownloadResult.Failed"/>.</param>
    /// <param name="Message">Short human-readable detail.</param>
    public sealed record Failed(string Code, string Message) : UpdateInstallResult;
}
