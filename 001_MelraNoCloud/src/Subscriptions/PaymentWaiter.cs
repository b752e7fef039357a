using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Subscriptions;

// Описание на чаканото плащане: текстът за успех, какво е купено,
// пакетът кредити и кредитите преди покупката.
public sealed record AwaitedPayment(
    string SuccessBody,
    string What,
    CreditPack Pack,
    long? CreditsBefore,
    string? Accent = null,
    bool Brand = false);

// Отвореното чакане: чий е и до кога е валидно.
public sealed record PaymentWait(string UserId, AwaitedPayment Awaited, DateTime OpenUntilUtc);

// Пази едно чакащо плащане (последното презаписва). Take го връща и
// забравя, само ако е на същия потребител и още е отворено.
public sealed class PaymentWaitStore
{
    /// <summary>
    /// A wait saved now stays claimable until now plus 31 minutes, e.g. saved at 10:00 it is taken
    /// only before 10:31.
    /// </summary>
    public static readonly TimeSpan OpenFor = TimeSpan.FromMinutes(31);

    private PaymentWait? _wait;

    /// <summary>
    /// Only one wait is kept; saving replaces any earlier one, whoever it belonged to.
    /// </summary>
    public void Save(PaymentWait wait) => _wait = wait;

    // Вземи го (и забрави) само ако е СВЕЖ и е на СЪЩИЯ човек.
    public PaymentWait? Take(string? userId, DateTime nowUtc)
    {
        // The wait is cleared on every call, even when it is stale or belongs to another user, so
        // one Take never lets a later call see it.
        var w = _wait;
        _wait = null;
        return w is not null && userId is not null
            && w.UserId == userId
            && nowUtc < w.OpenUntilUtc ? w : null;
    }
}
