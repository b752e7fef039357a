using System.Linq;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// One tier's visual identity: its ordering value, its named accent, and the
/// two class names derived from that accent. An immutable value object, so the
/// accent and the level are always written down together in one place.
/// </summary>
public sealed record TierIdentity(string Accent, int Level) {
    /// <summary>
    /// The level of an identity that is not a position on the ladder at all.
    /// </summary>
    public const int OutsideLadder = 0;

    /// <summary>
    /// The level of the top tier on the ladder.
    /// </summary>
    public const int TopLevel = 5;

    /// <summary>A trial's level value.</summary>
    public const int TrialLevel = 6;

    /// <summary>
    /// The ladder value from which the card moves up the ladder.
    /// </summary>
    public const int MovingFrom = 5;

    /// <summary>
    /// The ladder value from which the tier ornament is carried.
    /// </summary>
    public const int OrnamentFrom = 1;

    /// <summary>Moves the card up the ladder.</summary>
    public bool Moves => Level >= MovingFrom;

    /// <summary>Carries the tier ornament.</summary>
    public bool HasOrnament => Level >= OrnamentFrom;

    /// <summary>
    /// The accent colour class. Derived, never stored, so there is no second
    /// spelling of it to drift from the accent.
    /// </summary>
    public string AccentClass => "acc-" + Accent;

    /// <summary>
    /// The card's tier tint class, spelled <c>tier-{accent}</c>.
    /// </summary>
    public string TintClass => "tier-" + Accent;

    /// <summary>
    /// The trial sits one above the top tier, so it both moves up the ladder and carries the
    /// ornament, yet Of never returns it: no accent string maps to the trial identity, which exists
    /// only through this property.
    /// </summary>
    public static TierIdentity Trial { get; } = new("trial", TrialLevel);

    /// <summary>
    /// A known accent's identity.
    ///
    /// Null for anything else, and that is the contract: an unrecognised accent
    /// is simply not a card tint, so there is deliberately no default identity.
    /// </summary>
    public static TierIdentity? Of(string accent) => accent switch
    {
        "bronze" => new("bronze", 1),
        "silver" => new("silver", 2),
        "gold" => new("gold", 3),
        "diamond" => new("diamond", 4),
        "challenger" => new("challenger", TopLevel),
        "app" => new("app", OutsideLadder),
        _ => null,
    };
}
