using MelraNo.Core.Diagnostics;
using MelraNo.Data;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>The consent prompt's answers, recorded through the one consent authority.</summary>
public sealed class TelemetryConsentService(TelemetryConsentScope scope) : ITelemetryConsentService
{
    public TelemetryConsent State => scope.State;

    public void Grant() => scope.Record(TelemetryConsent.Granted);

    public void Deny() => scope.Record(TelemetryConsent.Denied);
}
