using MelraNo.Core.Hands;
using MelraNo.Core.Localization;

namespace MelraNo.Data;

/// <summary>Bankroll rules in buy-ins: play a stake regularly, take a shot, drop down.</summary>
public sealed record Brm(int Regular, int Shot, int Drop);

/// <summary>One stake played: hands and net result in cents.</summary>
public sealed record StakeRow(string Nl, int Hands, long NetCents);

/// <summary>The hero's rounded percentages for the skill index; <c>Hands</c> is the VPIP sample.</summary>
public sealed record HeroPct(int Hands, int? Vpip = null, int? Pfr = null, int? Bet3 = null, int? F3b = null,
    int? Cbet = null, int? Fcbet = null, int? Wtsd = null)
{
    public HandFormat? Format { get; init; }
}

/// <summary>The verdict on a stake: winrate against skill index.</summary>
public sealed record LevelVerdict(string VerdictCode, LocalizedText Note);
