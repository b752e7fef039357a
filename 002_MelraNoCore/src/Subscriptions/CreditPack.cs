/*
 * A credit pack on sale; NameIn localizes its name through PlanNames from Code and DisplayName,
 * just as SubscriptionPlan does.
 */
using MelraNo.Core.Localization;

namespace MelraNo.Core.Subscriptions;

/// <summary>Un pacchetto di crediti in vendita.</summary>
public sealed record CreditPack(string Code, string DisplayName, long Credits, int PriceCents, int SortOrder, string? Accent)
{
    public string NameIn(UiLanguage language) => PlanNames.For(Code, DisplayName, language);
}
