using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraNo.Core.Sync;

/// <summary>
/// Envelope POST /sync per device.
/// - context: hash + blob JSON del contesto.
/// - players: carichi per giocatore.
/// </summary>
public sealed record PushPayload(
    [property: JsonPropertyName("event_id")] string EventId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("context")] PushContext Context,
    [property: JsonPropertyName("players")] IReadOnlyList<PushPlayer> Players
);

/// <summary>
/// Serialized as {"hash": ..., "json": ...}. The context travels as an embedded JSON value, not as
/// an escaped string.
/// </summary>
public sealed record PushContext(
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("json")] JsonElement Json
)
{
    /// <summary>Contesto di push costruito dalla chiave di contesto.</summary>
    public static PushContext For(ContextKey key)
    {
        // The document is disposed when the method returns, so Clone copies the root into an
        // element that stays valid after disposal; without it Json would point at released memory.
        using var doc = JsonDocument.Parse(key.Json);
        return new PushContext(key.Hash, doc.RootElement.Clone());
    }
}
