namespace MelraNo.Core.Sync;

/// <summary>L'esito del confronto tra bankroll locale e cloud: cosa applicare qui e cosa inviare.</summary>
public sealed record BankrollPlan<T>(IReadOnlyList<T> ToApplyLocally, IReadOnlyList<T> ToPush);
