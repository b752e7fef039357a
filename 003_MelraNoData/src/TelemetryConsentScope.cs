using MelraNo.Core.Diagnostics;

namespace MelraNo.Data;

/// <summary>
/// The one consent authority. The answer is NEVER cached or
/// copied: the account config wins while an account is open and the
/// installation answers while none is (the boot dialog and a stray path can
/// run with none). <see cref="Record"/> writes the installation -- always,
/// the boot dialog always runs -- and the open account too, so the account
/// keeps its own answer as its preference between publishes
/// (global dialog, account config, default 0).
/// </summary>
public sealed class TelemetryConsentScope
{
    private readonly AppConfig _installation;
    private readonly AppConfig _account;

    public TelemetryConsentScope(AppConfig installation, AppConfig account)
    {
        _installation = installation;
        _account = account;
    }

    public bool AccountOpen { get; private set; }

    /// <summary>
    /// Read on every access and never cached, so attaching or detaching takes effect at once.
    /// </summary>
    public TelemetryConsent State => AccountOpen
        ? _account.GetTelemetryConsent()
        : _installation.GetTelemetryConsent();

    public void AttachAccount() => AccountOpen = true;

    /// <summary>The account wrapper detaches on EVERY close, success and
    /// failure alike.</summary>
    public void DetachAccount() => AccountOpen = false;

    public void Record(TelemetryConsent choice)
    {
        // Unknown cannot be recorded; only an explicit choice is stored.
        if (choice == TelemetryConsent.Unknown)
            throw new ArgumentOutOfRangeException(nameof(choice), choice, "Si registra solo una scelta esplicita.");
        // The account is written only while attached; the installation is always written, so it
        // holds the most recent answer.
        if (AccountOpen) _account.SetTelemetryConsent(choice);
        _installation.SetTelemetryConsent(choice);
    }
}
