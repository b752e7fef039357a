/*
 * Implements IDataExportClient for environments without a backend. ExportAsync ignores its token
 * and cancellation and returns an already completed Failure with code "unavailable", making no
 * network call.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelraNo.Cloud.Analysis;

namespace MelraNo.Cloud.Privacy;

/// <summary>Ambiente senza backend: risponde sempre con Failure.</summary>
public sealed class UnavailableDataExportClient : IDataExportClient
{
    public Task<DataExportResult> ExportAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<DataExportResult>(
            new DataExportResult.Failure("unavailable", "Servizio non configurato in questo ambiente."));
}
