using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Subscriptions;

// Снимка на достъпа: суровият entitlement, състоянието на абонамента и плановете.
// Тук няма текст за показване, само сурови данни.
public sealed record EntitlementSnapshot(
    Entitlement Entitlement,
    SubscriptionState? State,
    IReadOnlyList<SubscriptionPlan> Plans,
    bool Known,
    // Чакащото намаление, ако има такова.
    PendingDiscount? PendingDiscount = null,
    // Абонаментът чака фискален код.
    bool FiscalCodeHold = false)
{
    // Неизвестна снимка → стойността по подразбиране (App).
    public AiAccessGap AiGap => Known ? Entitlement.AiGap : AiAccessGap.App;
    // Неизвестна снимка → null.
    public int? HandCap => Known ? Entitlement.HandCap : null;
    // The tracker paywall: only a known entitlement with the tracker off closes it.
    public bool TrackerBlocked => Known && !Entitlement.TrackerEnabled;
    // false = AI линията е заключена: скрий реда с кредитите. Unknown → true.
    public bool ShowsCredits => !Known || Entitlement.AiEnabled;
    // Кодът на периода ('monthly'/'annual'); null, ако е неизвестен.
    public string? BillingPeriodCode => !Known ? null : State?.App.Period switch
    {
        BillingPeriod.Monthly => "monthly",
        BillingPeriod.Annual => "annual",
        _ => null,
    };

    // Планът на аналитичната линия.
    public SubscriptionPlan? AppPlan => Find(State?.App.TierCode, SubscriptionLine.App);
    // Планът на AI линията; null, ако няма.
    public SubscriptionPlan? AiPlan => Find(State?.Ai?.TierCode, SubscriptionLine.Ai);
    // Идентичността на хартата; null = без харта (неизвестна снимка или без достъп до тракера).
    public MelraNo.Core.Subscriptions.TierIdentity? Tier
    {
        // Order matters: an unknown snapshot or a locked tracker yields no badge before trial
        // status is even checked, and a trial always shows the trial badge regardless of plan
        // accents.
        get
        {
            // Null here means no badge, so callers cannot tell an unknown snapshot from a user
            // without tracker access.
            if (!Known || !Entitlement.TrackerEnabled) return null;
            if (State?.App.Status == SubscriptionStatus.Trial) return MelraNo.Core.Subscriptions.TierIdentity.Trial;
            // При активно AI акцентът на AI плана има предимство.
            return MelraNo.Core.Subscriptions.TierIdentity.Of(
                (Entitlement.AiEnabled ? AiPlan : null)?.Accent ?? AppPlan?.Accent);
        }
    }

    /// <summary>
    /// Hidden plans are never offered; the rest keep their SortOrder, and an unknown snapshot has
    /// no plans, so the list is empty.
    /// </summary>
    public IReadOnlyList<SubscriptionPlan> Purchasable(SubscriptionLine line) =>
        Plans.Where(p => !p.Hidden && p.Line == line)
            .OrderBy(p => p.SortOrder)
            .ToList();

    // Текущ план: същият код в съответната линия, активен или още съществуващ.
    public bool IsCurrentPlan(SubscriptionPlan plan, System.DateTime nowUtc)
    {
        // Any line other than App is matched against the AI state, which may be null when no
        // AI subscription exists.
        var state = plan.Line == SubscriptionLine.App ? State?.App : State?.Ai;
        // A plan is current only when its code matches the stored tier code of its own line; a
        // matching code on the other line never counts.
        if (state is null || state.TierCode != plan.Code) return false;
        return state.Status == SubscriptionStatus.Active
            || SubscriptionPresence.Exists(state, nowUtc);
    }

    /// <summary>
    /// Lookup needs both code and line, because the same code may exist on both lines; the first
    /// match wins if duplicates exist.
    /// </summary>
    private SubscriptionPlan? Find(string? code, SubscriptionLine line)
        => code is null ? null
                        : Plans.FirstOrDefault(p => p.Code == code && p.Line == line);

    // Служебен „не знам“ snapshot преди успешна проверка. Paywalled е
    // дефолт (fail-closed).
    public static readonly EntitlementSnapshot Unknown = new(
        Entitlement.Paywalled, null, Array.Empty<SubscriptionPlan>(), false);
}
