using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraNo.Cloud.Withdrawal;

/// <summary>
/// The keep-or-leave questionnaire. One call on open reads the account's record or
/// learns there is none; one on confirm records the choice, or — when the anonymous download tally
/// crossed a step while the dialog was open — hands back the step's fact to check before writing it.
/// No offline cache on purpose: the dialog has no meaning offline, and a cached answer would be the
/// stale one through the kind of market moment the questionnaire exists for. Transport and
/// malformed responses throw; every other status is data.
/// </summary>
public interface IWithdrawalClient
{
    /// <summary>The account's record, or <c>Result=None</c>. A 401 is a dead login.</summary>
    Task<WithdrawalListResult> GetAsync(string accessToken, CancellationToken ct = default);

    /// <summary>
    /// Records the choice. <paramref name="kind"/> is <c>interest</c> (an ID, the five §335 effects
    /// apply on the next run) or <c>non-interest</c> (a name, the Control Panel shows it praising and
    /// thanking). <paramref name="kind"/> is a closed set: the cloud rejects anything else, and the
    /// caller never passes <see cref="WithdrawalEffectCodes.Pending"/> by hand — the cloud fills it.
    /// </summary>
    Task<WithdrawalSubmitResult> SubmitAsync(
        string accessToken, string kind, string reference, string name, CancellationToken ct = default);
}
