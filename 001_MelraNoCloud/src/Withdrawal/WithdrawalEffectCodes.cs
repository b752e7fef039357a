/*
 * Holds the snake_case wire strings for a withdrawal's effect.
 */
namespace MelraNo.Cloud.Withdrawal;

/// <summary>The wire codes of a withdrawal's effect.</summary>
public static class WithdrawalEffectCodes
{
    public const string AccountClosing = "account_closing";
    public const string SubscriptionClosed = "subscription_closed";
    public const string CreditsRevoked = "credits_revoked";
    public const string PlanReverted = "plan_reverted";
    public const string Manual = "manual";
    /// <summary>
    /// Pending and None are distinct codes, so an effect still awaited is told apart from no
    /// effect.
    /// </summary>
    public const string Pending = "pending";
    public const string None = "none";
}
