/*
 * The three ways a discount can last: once, repeating, or forever.
 */
namespace MelraNo.Core.Subscriptions;

public enum DiscountDuration
{
    Once, Repeating, Forever
}
