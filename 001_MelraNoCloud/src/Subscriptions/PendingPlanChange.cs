/*
 * Immutable record of a pending tier change, where the UTC effective time and the renewal total in
 * cents may each be null.
 */
using System;

namespace MelraNo.Cloud.Subscriptions;

public sealed record PendingPlanChange(
	string Tier,
	DateTime? EffectiveAtUtc,
	int? RenewalTotalCents);
