using System.Text.Json;
using MelraNo.Cloud.Analysis;
using MelraNo.Cloud.Updates;
using MelraNo.Core.Updates;

namespace MelraNo.Cloud.Versions;

/// <summary>
/// Asks the publication page which client release is current: an anonymous GET, no token, no user
/// data. Every failure is a reply (<see cref="ClientVersionReply.Unreachable"/>), never an exception.
/// </summary>
public sealed class ApiClientVersionClient : IClientVersionClient
{
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly AnalysisApiConfig _config;

    public ApiClientVersionClient(HttpClient http, AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    public async Task<ClientVersionReply> AskAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(_config.BaseUrl + "/client-version", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return new ClientVersionReply.Unreachable($"http_{(int)resp.StatusCode}");
            var release = Read(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A release is only usable with its version and both pins.
            return release is { Version.Length: > 0, PackageSha256.Length: > 0, SetupSha256.Length: > 0 }
                ? new ClientVersionReply.Ok(release)
                : new ClientVersionReply.Unreachable("malformed");
        }
        catch (HttpRequestException) { return new ClientVersionReply.Unreachable("network"); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return new ClientVersionReply.Unreachable("timeout"); }
    }

    private static ClientRelease? Read(string body)
    {
        try { return JsonSerializer.Deserialize<ClientRelease>(body, Wire); }
        catch (JsonException) { return null; }
    }
}
