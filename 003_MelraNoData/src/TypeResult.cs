using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>Net P&amp;L grouped by Hero's hand type.</summary>
public sealed record TypeResult(HeroHandType Type, Money Pnl, int Hands);
