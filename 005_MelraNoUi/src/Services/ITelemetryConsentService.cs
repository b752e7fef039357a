using MelraNo.Core.Diagnostics;

namespace MelraNo.Ui.Services;

/// <summary>
/// Opt-in telemetry state and the acts that change it. It lives in <b>Ui</b> so the shared header
/// card can gate Send without <b>Ui</b> referencing the host project.
/// </summary>
public interface ITelemetryConsentService
{
    /// <summary>
    /// The header card gates Send on this state. Only Grant and Deny change it here.
    /// </summary>
    TelemetryConsent State { get; }

    /// <summary>
    /// Opts this device into sending the support log.
    /// </summary>
    void Grant();

    /// <summary>
    /// Withdraws the opt-in.
    /// </summary>
    void Deny();
}
