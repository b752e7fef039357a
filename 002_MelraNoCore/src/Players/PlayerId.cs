/*
 * Builds the platform|nickname key; trimming and invariant lowercasing make " Ace " and "ace" the
 * same player.
 */
namespace MelraNo.Core.Players;

/// <summary>L'identità di un giocatore: <c>platform|nickname_norm</c>.</summary>
public static class PlayerId
{
    public static string Normalize(string nickname) => nickname.Trim().ToLowerInvariant();

    public static string Of(string platformCode, string nickname) => platformCode + "|" + Normalize(nickname);
}
