using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelraNo.Core.Hands;

namespace MelraNo.Core.Sync;

/// <summary>
/// La chiave di un contesto cloud: proprietario, formato e (per gli hero) il grande buio in
/// centesimi. <see cref="Json"/> è la forma canonica, <see cref="Hash"/> il suo SHA-256.
/// </summary>
public sealed record ContextKey(ContextOwner Owner, HandFormat Format, int? BigBlindCents)
{
    public string Json => BigBlindCents is { } bb
        ? $"{{\"owner\":\"{OwnerToken(Owner)}\",\"format\":\"{Format.Label}\",\"bb\":{bb}}}"
        : $"{{\"owner\":\"{OwnerToken(Owner)}\",\"format\":\"{Format.Label}\"}}";

    public string Hash => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Json)));

    public static ContextKey ForOpponents(HandFormat format) => new(ContextOwner.Total, format, null);

    public static ContextKey ForHero(HandFormat format, int bbCents) => new(ContextOwner.Heroes, format, bbCents);

    public static bool TryParse(string? json, out ContextKey key)
    {
        key = null!;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("owner", out var o) || !root.TryGetProperty("format", out var f)
                || f.GetString() is not { } label || !HandFormat.TryParse(label, out var format))
                return false;
            ContextOwner? owner = o.GetString() switch { "total" => ContextOwner.Total, "heroes" => ContextOwner.Heroes, _ => null };
            int? bb = root.TryGetProperty("bb", out var b) && b.TryGetInt32(out var v) ? v : null;
            if (owner is null || (owner == ContextOwner.Heroes) != bb.HasValue) return false;
            key = new ContextKey(owner.Value, format, bb);
            return true;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Un grande buio in centesimi interi; <c>null</c> se non è un numero intero di centesimi o non è positivo.</summary>
    public static int? CentsOf(decimal bb)
    {
        var cents = bb * 100m;
        return cents > 0 && cents == decimal.Truncate(cents) && cents <= int.MaxValue ? (int)cents : null;
    }

    private static string OwnerToken(ContextOwner owner) => owner == ContextOwner.Total ? "total" : "heroes";
}
