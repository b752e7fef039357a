using MelraNo.Core.Access;

namespace MelraNo.Ui.Services;

/// <summary>
/// The host's server-contact guard, surfaced to the shared Blazor UI. It lives in <b>Ui</b> so markup
/// can bind without <b>Ui</b> referencing the host project. Pages must allow for no implementation
/// being registered.
/// </summary>
public interface IServerContactMonitor
{
    /// <summary>
    /// Markup binds this directly. Subscribers re-read it and TimeUntilBlock when Changed fires,
    /// since nothing else announces a change.
    /// </summary>
    ServerContactState State { get; }

    /// <summary>Time still available before the host blocks.</summary>
    TimeSpan TimeUntilBlock { get; }

    /// <summary>Raised when the contact state changes.</summary>
    event Action? Changed;

    /// <summary>Records outbound/network activity.</summary>
    void NotifyActivity();

    /// <summary>Verifies with the server now and returns the resulting state.</summary>
    Task<ServerContactState> VerifyNowAsync();
}
