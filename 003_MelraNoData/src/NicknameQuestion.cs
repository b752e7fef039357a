using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>A room whose nickname the user is asked: confirm the only hero seen, or pick one of several.</summary>
public sealed record NicknameQuestion(string PlatformCode, IReadOnlyList<HeroSighting> Candidates, bool DefiniteHero)
{
    public bool IsConfirmation => DefiniteHero;
}
