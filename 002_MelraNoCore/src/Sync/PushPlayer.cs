using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelraNo.Core.Sync;

/// <summary>
/// Cloud-schema player aggregate ÔÇö one element of the
/// <c>{"players":[...]}</c> envelope sent to the server.
/// </summary>
/// <param name="PlatformCode"><c>dbo.Platform.code</c>.</param>
/// <param name="NicknameRaw">Raw nickname.</param>
/// <param name="NicknameNorm">Normalised nickname.</param>
/// <param name="IsHero">True when the player is the hand's hero.</param>
/// <param name="Counters">Values for the <c>dbo.Metric</c> entries.</param>
/// <param name="Note">Free-form note; <c>null</c> omits the key from the wire.</param>
public sealed record PushPlayer(
    [property: JsonPropertyName("platform_code")]  string                    PlatformCode,
    [property: JsonPropertyName("nickname_raw")]   string                    NicknameRaw,
    [property: JsonPropertyName("nickname_norm")]  string                    NicknameNorm,
    [property: JsonPropertyName("is_hero")]        bool                      IsHero,
    [property: JsonPropertyName("counters")]       IReadOnlyList<PushCounter> Counters,
    [property: JsonPropertyName("note"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
                                                    string?                  Note);
