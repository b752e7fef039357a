using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraNo.Cloud.Updates;

/// <summary>
/// The only client call for publication status: anonymous Firebase page, no JWT and no user data.
/// It fails closed to normal use so a slow update server can never become a second login gate.
/// </summary>
public interface IClientVersionClient
{
    /// <summary>Always returns a reply value. Every error maps to normal: false with an empty message and URL.</summary>
    Task<ClientVersionReply> AskAsync(CancellationToken ct = default);
}
