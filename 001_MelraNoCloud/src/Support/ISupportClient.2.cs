using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraNo.Cloud.Support;

/// <summary>
/// Envio de ticket de suporte para o serviço operacional. Persistência antes
/// do envio de e-mail. HTTP 201 sempre depois que o ticket está persistido — mesmo se o
/// e-mail falhar (nesse caso, <c>EmailStatus=Failed</c>). O cliente tenta apenas o primeiro
/// envio (sem retentativa em segundo plano).
/// </summary>
public interface ISupportClient
{
    /// <summary>
    /// accessToken may be null, so a ticket can be sent signed out; a persisted ticket still
    /// succeeds when EmailStatus is Failed.
    /// </summary>
    Task<SupportSendResult> SendAsync(SupportDraft draft, string? accessToken, CancellationToken ct = default);
}
