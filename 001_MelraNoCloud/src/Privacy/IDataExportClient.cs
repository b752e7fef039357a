namespace MelraNo.Cloud.Privacy;

/// <summary>
/// Client dos direitos de titular do cloud service — <c>GET /export</c> (LGPD internalizado).
/// O cloud monta o arquivo na hora, sob a chave do titular, de tudo que detém: devices, históricos
/// dos baselines, notas (em claro, como armazenadas), bankroll e contas vinculadas. Na v1 é o vínculo
/// igualitário — cada referência vem como subconta + conta de origem, sem atribuição (no agency push
/// o vínculo é o cadastro agenciado&lt;origem). O BankrollData e Separators somem em contexto ad hoc.
/// </summary>
public interface IDataExportClient
{
    /// <summary>
    /// The archive is built on request, so each call reflects current cloud data; the access token
    /// decides whose data is exported.
    /// </summary>
    Task<DataExportResult> ExportAsync(string accessToken, CancellationToken ct = default);
}
