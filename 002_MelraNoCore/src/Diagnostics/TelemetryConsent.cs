namespace MelraNo.Core.Diagnostics;

/// <summary>Il consenso ai report anonimi; <c>Unknown</c> finché l'utente non sceglie.</summary>
public enum TelemetryConsent
{
    Unknown, Granted, Denied
}
