namespace MelraNo.Core.Ai;

/// <summary>Il consenso a mandare le mani al fornitore IA; <c>Unknown</c> finché l'utente non sceglie.</summary>
public enum HandSharingConsent
{
    Unknown, Granted, Denied
}
