using System.Text.Json.Serialization;

namespace MelraNo.Core.Sync;

/// <summary>
/// Cloud-schema context ÔÇö corresponds to <c>dbo.Content</c>.
/// </summary>
/// <param name="Id">Context identifier.</param>
/// <param name="Hash">Hash of <paramref name="Json"/>.</param>
/// <param name="Json">Pre-built JSON object for the <c>json</c> column.</param>
public sealed record CloudContext(string Id, string Hash, string Json);
