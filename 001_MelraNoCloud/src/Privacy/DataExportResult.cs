using System;
using System.Net.Http;
using System.Text.Json;

namespace MelraNo.Cloud.Privacy;

/// <summary>Esito dell'export GDPR di tutto quello che il backend conserva.</summary>
public abstract record DataExportResult
{
    /// <summary>JSON grezzo, così com'è: quello che il backend tiene, non interpretato.</summary>
    public sealed record Ok(string Json) : DataExportResult;

    /// <summary>
    /// Richiesta troppo ravvicinata. <c>MinValue</c> se il server non ha detto
    /// quando riprovare.
    /// </summary>
    public sealed record TooSoon(DateTimeOffset RetryAfter) : DataExportResult;

    /// <summary>
    /// Used for every failure that is neither throttling nor a valid body, including network errors
    /// and timeouts.
    /// </summary>
    public sealed record Failure(string Code, string Message) : DataExportResult;
}
