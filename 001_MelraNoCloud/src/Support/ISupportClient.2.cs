using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraNo.Cloud.Support;

/// <summary>
/// Envio de ticket de suporte para o serviço operacional. Persistência antes
/// do envio de e-mail. HTTP 201 sempre depois que o ticket está persistido — mesmo se o
/// e-mail falhar (nesse caso, <c>ConfirmationSent=false</c>). O cliente tenta apenas o primeiro
/// envio (sem retentativa em segundo plano).
/// </summary>
public partial interface ISupportClient
{
}
