
namespace MelraNo.Core.Players;

/// <summary>
/// Ownership gate for imports: ingests only hands belonging to the logged-in
/// user's own accounts, so a hand history on someone else's computer can never
/// pollute this player's stats.
///
/// Ownership is the nickname the user registered for that platform, matched
/// against the hand's `Hero` value.
/// </summary>
public sealed class HeroFilter
{
    private readonly Func<string, string>? _nicknameFor;

    private HeroFilter(Func<string, string>? nicknameFor) => _nicknameFor = nicknameFor;

    /// <summary>Filter for the authenticated user. <paramref name="nicknameFor"/>
    /// returns the registered nickname for a platform, or null/empty if that
    /// account was never bound.</summary>
    public static HeroFilter ForAccount(Func<string, string?> nicknameFor) =>
        new(nicknameFor ?? throw new ArgumentNullException(nameof(nicknameFor)));

    /// <summary>
    /// Wraps this filter's lookup with a per-batch memo, so a single import hits the
    /// underlying store at most once per platform instead of once per hand.
    ///
    /// Cached as a Func, not as decisions: every hand of a platform is still judged
    /// by this same Judge, so the filter's rules stay in one place. The memo dies
    /// with the batch — nothing is held for the service's lifetime.
    /// </summary>
    public HeroFilter ForBatch()
    {
        var lookup = _nicknameFor;
        // AcceptAny has no lookup, so it is returned as-is and keeps accepting every hand.
        if (lookup is null) return this;   // AcceptAny holds nothing to memoise

        // Null and empty results are cached as well, so a platform with no bound account is looked
        // up only once per batch. Platform codes must match exactly; "MO" and "mo" are separate
        // entries.
        var cache = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Each call builds a fresh memo, so nothing carries over from one batch to the next.
        return new HeroFilter(platform =>
            cache.TryGetValue(platform, out var nickname)
                ? nickname
                : cache[platform] = lookup(platform));
    }

    /// <summary>Classifies what this filter sees for one hand: for <paramref name="platformCode"/>
    /// (e.g. "MO"), whether the hand's `Hero` value is the nickname on that account. Lets the pipeline
    /// vote across several hands before rejecting, so one unreadable hand can't veto a perfectly
    /// good upload.</summary>
    public HeroVerdict Judge(string platformCode, string hero)
    {
        // Only AcceptAny has a null lookup; it passes every hand without consulting any nickname.
        if (_nicknameFor is null) return HeroVerdict.Own;

        // For a batch filter, only the first hand of each platform reaches the store; later hands
        // read the memo.
        var nickname = _nicknameFor(platformCode);
        // A blank or whitespace nickname counts as unbound. It gets its own verdict rather than
        // OtherPlayer, so the pipeline can tell a missing binding apart from a mismatch.
        if (string.IsNullOrWhiteSpace(nickname))
            return HeroVerdict.NicknameUnknown;

        // Both sides go through PlayerId.Normalize, so the registered nickname
        // matches the hand's hero under the same folding.
        return string.Equals(
            PlayerId.Normalize(nickname),
            PlayerId.Normalize(hero),
            StringComparison.Ordinal)
            ? HeroVerdict.Own
            : HeroVerdict.OtherPlayer;
    }

    /// <summary>Accept everything.</summary>
    public static HeroFilter AcceptAny { get; } = new(null);
}
