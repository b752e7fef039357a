/*
 * Checks whether the running client may continue. It reads the remembered version state from the
 * installation config and asks the registry for the latest release; only an Ok reply is turned
 * into an answer, checked against the trusted signing keys, and any other reply counts as silence.
 * The policy then decides from that answer, the memory and the current time, and computes the new
 * memory. Results are logged, and an Unverifiable verdict becomes Current when blocking is
 * disabled.
 */
using MelraNo.Cloud.Updates;
using MelraNo.Core.Configuration;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Updates;
using MelraNo.Data;

namespace MelraNo.Ui.Services;

/// <summary>
/// Chiede al registro l'ultima versione del client e decide se quella in esecuzione puo' proseguire. La memoria delle risposte precedenti vive nella configurazione d'installazione. <paramref name="blockWhenUnverified"/> stabilisce se una versione non verificabile blocca o lascia proseguire.
/// </summary>
public sealed class ClientVersionService(
    IClientVersionClient client,
    AppConfig installationConfig,
    ClientVersion current,
    AppEnvironment env,
    bool blockWhenUnverified,
    TimeProvider? time = null,
    IActivityLog? log = null)
{
    /// <summary>
    /// Reset on every check: it holds the release only when the answer is Declared and came from an
    /// Ok reply, otherwise null.
    /// </summary>
    public ClientRelease? LastRelease { get; private set; }

    public ClientVersion Current => current;

    public async Task<ClientVersionDecision> CheckAsync(CancellationToken ct = default)
    {
        var memory = installationConfig.GetClientVersionMemory();
        var reply = await client.AskAsync(ct).ConfigureAwait(false);
        // Stays NotChecked when the reply is not Ok, because no signature was examined.
        var signature = ManifestSignatureVerdict.NotChecked;
        var answer = reply is ClientVersionReply.Ok ok
            ? ClientVersionAnswer.From(ok.Release, env, UpdateSigningKeys.Trusted, out signature)
            : new ClientVersionAnswer.Silent();
        LastRelease = answer is ClientVersionAnswer.Declared && reply is ClientVersionReply.Ok ok2 ? ok2.Release : null;
        var now = (time ?? TimeProvider.System).GetUtcNow();
        var decision = ClientVersionPolicy.Decide(current, answer, memory, now);
        var remembered = ClientVersionPolicy.Remember(answer, memory, now);
        // Written back only when Remember returned a different, non-null instance, so an unchanged
        // memory causes no config write.
        if (!ReferenceEquals(remembered, memory) && remembered is not null) installationConfig.SetClientVersionMemory(remembered);
        Log(reply, decision, signature);
        // The downgrade comes after Log, so the log still records the policy's real verdict.
        if (decision.Verdict == ClientVersionVerdict.Unverifiable && !blockWhenUnverified)
        {
            (log ?? NullActivityLog.Instance).Warn("Versione non verificabile: il blocco e' disattivato in questo ambiente, si prosegue");
            return new ClientVersionDecision(ClientVersionVerdict.Current, decision.Latest);
        }
        return decision;
    }

    private void Log(ClientVersionReply reply, ClientVersionDecision decision, ManifestSignatureVerdict signature)
    {
        var sink = log ?? NullActivityLog.Instance;
        if (UpdateSigningKeys.Trusted.Count == 0)
            sink.Warn("Versione: nessuna chiave pubblica compilata, la firma del registro NON e' richiesta");
        if (signature is ManifestSignatureVerdict.NullSignature or ManifestSignatureVerdict.Invalid)
            sink.Error($"Versione: firma del registro {signature} - la risposta e' trattata come silenzio");
        // An Unreachable reply reports its own code as the source.
        var source = reply is ClientVersionReply.Unreachable u ? u.Code : "registro";
        var message = $"Versione: in esecuzione {current}, verdetto {decision.Verdict}"
            + (decision.Latest is ClientVersion latest ? $", ultima {latest}" : "")
            + $" (fonte: {source})";
        if (decision.Verdict == ClientVersionVerdict.Current) sink.Info(message);
        else sink.Error(message);
    }
}
