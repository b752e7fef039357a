using MelraNo.Core.Localization;

namespace MelraNo.Core.Subscriptions;

/// <summary>Un piano in vendita, come lo dà il server. Senza prezzo mensile non si compra.</summary>
public sealed record SubscriptionPlan(
    string Code,
    SubscriptionLine Line,
    string DisplayName,
    int? StakeCeilingCents,
    long? MonthlyCredits,
    int? PriceMonthCents,
    int? PriceYearCents,
    int SortOrder,
    int? HandCap,
    string? Accent)
{
    /// <summary>Un piano IA senza tetto di crediti mensili.</summary>
    public bool HasUnlimitedAnalyses => Line == SubscriptionLine.Ai && MonthlyCredits is null;

    /// <summary>Un piano senza prezzo non si mostra tra quelli acquistabili.</summary>
    public bool Hidden => PriceMonthCents is null;

    public string NameIn(UiLanguage language) => PlanNames.For(Code, DisplayName, language);
}
