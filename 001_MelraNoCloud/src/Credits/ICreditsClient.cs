using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraNo.Cloud.Credits;

/// <summary>
/// The client's entitlement read — as read from a billing profile's first consumer
/// and now from the user-facing <c>GET /api/v1/credits</c> proxy. Returns the
/// operator's product state: Classificador Elite active-or-not (<c>benefits.ai_analysis</c>),
/// the plan catalogue (<c>benefits.data_layer.features</c>) and the operator policy read —
/// support window, PreFlop budget and the stretched sample target. Wire shapes
/// are snake_case.
/// </summary>
public interface ICreditsClient
{
    /// <summary>
    /// Needs the user's access token; answers with a typed read result carrying entitlement, plan
    /// catalogue and operator policy rather than raw JSON.
    /// </summary>
    Task<CreditsReadResult> GetCreditsAsync(string accessToken, CancellationToken ct = default);
}
