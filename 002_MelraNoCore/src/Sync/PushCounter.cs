using System.Text.Json.Serialization;

namespace MelraNo.Core.Sync;

/// <summary>
/// Cloud-schema counter ÔÇö corresponds to an element of <c>player.json.counters[]</c>.
/// The <paramref name="Dnum"/>/<paramref name="Dden"/> pair is the ratio representation
/// (fractional metrics like VPIP pack as numerator/denominator;
/// whole metrics like HANDS pack as <c>new PushCounter(code, value, 1)</c>).
/// On the wire the pair is written as <c>dnum</c>/<c>dden</c>.
/// </summary>
/// <param name="MetricCode"><c>dbo.Metric.code</c> value (e.g. <c>HANDS</c>, <c>VPIP</c>).</param>
/// <param name="Dnum">Numerator (raw metric value).</param>
/// <param name="Dden">Denominator (1 for whole metrics, actual opportunity count for fractional).</param>
public sealed record PushCounter(
    [property: JsonPropertyName("metric_code")] string MetricCode,
    [property: JsonPropertyName("dnum")]        long   Dnum,
    [property: JsonPropertyName("dden")]        long   Dden);
