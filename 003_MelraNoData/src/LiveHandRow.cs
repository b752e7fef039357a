using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>One stored hand of a live table, as the session board reads it.</summary>
public sealed record LiveHandRow(
    string TableName,
    string Nl,
    DateTime PlayedAt,
    long BbCents,
    long NetCents,
    bool WentToShowdown,
    string? Position,
    string? Cards,
    HeroHandType? HandType,
    string HandId,
    bool Analyzable,
    string? SourceFile,
    Currency Currency)
{
    public Money Net => Money.Of(NetCents, Currency);
}
