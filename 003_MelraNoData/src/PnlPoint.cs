using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>One point of the cumulative P&amp;L curve.</summary>
public sealed record PnlPoint(DateOnly Day, Money Cumulative);
