namespace MelraNo.Core.Subscriptions;

/// <summary>Lo stato degli abbonamenti dell'account: la linea app, quella IA se c'è, e la fine della prova.</summary>
public sealed record SubscriptionState(LineSubscription App, LineSubscription? Ai, DateTime? TrialEndsAtUtc)
{
    public bool IsTrialActive(DateTime nowUtc) =>
        App.Status == SubscriptionStatus.Trial && TrialEndsAtUtc is { } end && nowUtc < end;
}
