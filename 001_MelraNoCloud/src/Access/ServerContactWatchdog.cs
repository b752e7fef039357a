using System;
using System.Threading;
using System.Threading.Tasks;
using MelraNo.Core.Access;

namespace MelraNo.Cloud.Access;

/// <summary>
/// Tiene traccia di da quanto tempo questa installazione non riesce a parlare col proprio server.
///
/// Vive sul client: lo stato deriva dal tempo trascorso dall'ultimo contatto riuscito e
/// dall'esito dell'ultima verifica (vedi <see cref="ServerContactPolicy"/>).
///
/// Le verifiche avvengono solo quando il chiamante lo chiede, al massimo una per intervallo
/// minimo salvo richiesta forzata.
/// </summary>
public sealed class ServerContactWatchdog
{
    /// Intervallo minimo predefinito tra due verifiche non forzate.
    public static readonly TimeSpan MinProbeInterval = TimeSpan.FromMinutes(5);

    private readonly Func<CancellationToken, Task<bool>> _probe;
    private readonly Func<long> _monotonicMs;
    private readonly TimeSpan _minProbeInterval;

    private long _lastSuccessMs;
    private long _lastProbeMs;
    private bool _everProbed;
    private bool _lastProbeFailed;
    private bool _probing;

    private ServerContactState _state;

    public ServerContactWatchdog(
        Func<CancellationToken, Task<bool>> probe,
        Func<long> monotonicMs,
        TimeSpan? minProbeInterval = null)
    {
        _probe = probe;
        _monotonicMs = monotonicMs;
        _minProbeInterval = minProbeInterval ?? MinProbeInterval;

        // All'avvio non sappiamo nulla: si parte col credito pieno e ci si fida.
        _lastSuccessMs = _monotonicMs();
    }

    /// <summary>
    /// Scatta ogni volta che lo stato cambia — non a ogni verifica riuscita.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Scatta a ogni verifica effettiva, col suo esito.
    ///
    /// Diverso da <see cref="Changed"/>: riporta ogni esito, anche quando lo stato non cambia.
    /// </summary>
    public event Action<bool>? Probed;

    public ServerContactState State => _state;

    /// <summary>
    /// Relies on a monotonic clock; with a 90000 ms gap this reports 1.5 minutes.
    /// </summary>
    public TimeSpan SinceLastSuccess =>
        TimeSpan.FromMilliseconds(_monotonicMs() - _lastSuccessMs);

    /// <summary>Quanto manca al passaggio a bloccato.
    /// Serve a spiegare all'utente <i>perché</i> c'è un blocco.</summary>
    public TimeSpan TimeUntilBlock => ServerContactPolicy.TimeUntilBlock(SinceLastSuccess);

    /// <summary>
    /// Registra direttamente un contatto riuscito.
    /// Equivalente a una verifica riuscita, senza la richiesta.
    /// </summary>
    public void MarkVerified()
    {
        _lastSuccessMs = _monotonicMs();
        _lastProbeFailed = false;
        Reevaluate();
    }

    /// <summary>
    /// Azzera la cronologia delle verifiche e riparte come dopo un contatto riuscito.
    /// </summary>
    public void Reset()
    {
        _everProbed = false;
        _lastProbeFailed = false;
        // Clearing the flags first means the next PokeAsync probes immediately regardless of the
        // interval.
        MarkVerified();
    }

    /// <summary>
    /// Verifica se è passato abbastanza tempo dall'ultima, e in caso aggiorna lo stato.
    /// Il chiamante decide quando chiamarlo.
    /// Non rientra: una verifica già in volo vince, gli altri trovano lo stato aggiornato.
    /// </summary>
    public async Task<ServerContactState> PokeAsync(
        bool force = false, CancellationToken ct = default)
    {
        // A concurrent caller skips the network and gets the state computed from the current
        // timestamps.
        if (_probing) return Reevaluate();

        var now = _monotonicMs();
        // Before the first probe the interval never applies, so the first call always reaches the
        // server.
        if (!force && _everProbed &&
            TimeSpan.FromMilliseconds(now - _lastProbeMs) < _minProbeInterval)
        {
            return Reevaluate();
        }

        _probing = true;
        var attempted = false;
        try
        {
            // Awaited without ConfigureAwait, so events after it fire on the caller's context.
            var ok = await _probe(ct);
            // The timestamp is taken after the probe completes, so a slow probe does not shorten
            // the next interval.
            _lastProbeMs = _monotonicMs();
            _everProbed = true;
            _lastProbeFailed = !ok;
            // Only a success moves the contact time; failures leave the block countdown running.
            if (ok) _lastSuccessMs = _lastProbeMs;
            attempted = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Chiusura in corso: non conta come fallimento del server.
            return _state;
        }
        catch
        {
            // Any other exception counts as a failed probe, with the same bookkeeping as a false
            // result.
            _lastProbeMs = _monotonicMs();
            _everProbed = true;
            _lastProbeFailed = true;
            attempted = true;
        }
        finally
        {
            _probing = false;
        }

        // Probed fires after _probing is cleared, so a handler calling PokeAsync can start a new
        // probe.
        if (attempted) Probed?.Invoke(!_lastProbeFailed);
        return Reevaluate();
    }

    /// <summary>Ricalcola lo stato senza toccare la rete.</summary>
    public ServerContactState Reevaluate()
    {
        var next = ServerContactPolicy.Evaluate(SinceLastSuccess, _lastProbeFailed);
        // Changed fires only on transitions, so repeated identical evaluations stay silent.
        if (next == _state) return _state;

        _state = next;
        Changed?.Invoke();
        return _state;
    }
}
