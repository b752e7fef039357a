using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Overlay;
using MelraNo.Core.Parsing;
using MelraNo.Core.Subscriptions;
using MelraNo.Core.Tracking;
using MelraNo.Data;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>The live systems the Session page controls: the HUD overlay, the live session board and the HH folder watcher.</summary>
public sealed class LiveSystemsHost : ILiveSystemsHost
{
    /// <summary>How long a table window may stay open with no hand of its table from the watcher before its client counts as not saving.</summary>
    public static readonly TimeSpan SavingGrace = TimeSpan.FromMinutes(3);

    private readonly LiveSessionService _liveSession;
    private readonly HhFolderWatcher _watcher;
    private readonly HandsRepository _hands;
    private readonly EntitlementService _entitlements;
    private readonly HandParserRegistry _registry;
    private readonly TimeProvider _time;
    /// <summary>When each tracked table's first window opened (tables already open at construction: then).</summary>
    private readonly Dictionary<TableRef, DateTimeOffset> _opened = new();
    /// <summary>The open tables of which the watcher has brought a hand.</summary>
    private readonly HashSet<TableRef> _brought = new();

    public LiveSystemsHost(OverlayManager overlay, LiveSessionService liveSession, HhFolderWatcher watcher,
        HandsRepository hands, EntitlementService entitlements, LiveTableSet tables, LiveSeatingService seating,
        HandParserRegistry registry, TimeProvider time)
    {
        Overlay = overlay;
        _liveSession = liveSession;
        _watcher = watcher;
        _hands = hands;
        _entitlements = entitlements;
        _registry = registry;
        _time = time;
        foreach (var tt in tables.Tables) _opened.TryAdd(tt.Table, time.GetUtcNow());
        tables.TableAppeared += t => { lock (_opened) _opened.TryAdd(t, time.GetUtcNow()); };
        tables.TableGone += t => { lock (_opened) { _opened.Remove(t); _brought.Remove(t); } };
        // A seating comes from the latest hand the watcher brought of an open table.
        seating.SeatingChanged += ts => { lock (_opened) _brought.Add(ts.Table); };
    }

    public OverlayManager Overlay { get; }

    public LiveSessionService LiveSession => _liveSession;

    public HhWatchStatus? HhWatch => new(_watcher.Configured, _watcher.Watched);

    /// <summary>The platforms with a table window open longer than <see cref="SavingGrace"/> of which the watcher has brought no hand.</summary>
    public IReadOnlyList<string> ClientsNotSaving
    {
        get
        {
            var now = _time.GetUtcNow();
            lock (_opened)
                return [.. _opened.Where(o => now - o.Value > SavingGrace && !_brought.Contains(o.Key))
                    .Select(o => _registry.Label(o.Key.PlatformCode)).Distinct()];
        }
    }

    /// <summary>During the trial, the stored hands have reached the plan's hand cap.</summary>
    public bool TrialCapReached
    {
        get
        {
            var snap = _entitlements.Current;
            return snap.State?.IsTrialActive(DateTime.UtcNow) == true && snap.HandCap is { } cap && _hands.CountHands() >= cap;
        }
    }

    public void ReloadHhFolders() => _watcher.Reload();
}
