using System;
using System.Collections.Generic;
using MelraNo.Core.Hands;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;
using MelraNo.Core.Tracking;

namespace MelraNo.Core.Overlay;

/// <summary>
/// Coordina il ciclo di vita overlay ↔ finestre live: un rettangolo overlay per ogni finestra del
/// set, riposizionato al move e distrutto alla chiusura.
/// </summary>
public sealed class OverlayManager : IDisposable
{
    private readonly LiveTableSet _set;
    private readonly IOverlayRenderer _renderer;
    private readonly Func<string, string, HandFormat, FormatCounters?> _statsLookup;
    private readonly Func<string, int, IReadOnlyList<SeatAnchor>>? _calibrationLookup;

    private IReadOnlyList<string> _statCodes;
    private IReadOnlyDictionary<string, string> _statLabels;
    private readonly int _minSample;
    private readonly Func<HudTexts> _texts;
    private readonly StatsRebuildStatus _rebuild;
    /// <summary>
    /// Keyed by window handle, because one table may be open in several windows. The per-table
    /// dictionaries below are keyed by TableRef and shared by those windows.
    /// </summary>
    private readonly Dictionary<nint, TrackedTable> _open = new();
    private readonly Dictionary<TableRef, Seating> _seating = new();
    private readonly Dictionary<TableRef, string?> _stake = new();
    private readonly Dictionary<TableRef, HandFormat> _format = new();
    /// <summary>
    /// Handles the renderer refused. They stay hidden on reveal until the window closes.
    /// </summary>
    private readonly HashSet<nint> _blocked = new();
    private readonly Dictionary<nint, OverlayView> _shown = new();
    private readonly HashSet<nint> _hidden = new();
    private bool _disposed;

    /// <summary>The last view given to the renderer per open window, as the Session page shows it; replaced whole at each change.</summary>
    public IReadOnlyList<OverlayView> Views { get; private set; } = [];

    /// <summary>The open windows whose HUD is hidden (obscured or refused), replaced whole at each change.</summary>
    public IReadOnlyCollection<nint> Hidden { get; private set; } = [];

    /// <summary>Raised after <see cref="Views"/> or <see cref="Hidden"/> changes.</summary>
    public event Action? ViewsChanged;

    /// <summary>Sollevato quando il renderer rifiuta l'aggancio del rettangolo a una finestra tracciata.</summary>
    public event Action<TrackedTable>? HudBlocked;

    public OverlayManager(
        LiveTableSet set,
        IOverlayRenderer renderer,
        Func<string, string, HandFormat, FormatCounters?> statsLookup,
        IReadOnlyList<string> statCodes,
        int minSample,
        Func<HudTexts> texts,
        StatsRebuildStatus rebuild,
        Func<string, int, IReadOnlyList<SeatAnchor>>? calibrationLookup = null,
        IReadOnlyDictionary<string, string>? statLabels = null)
    {
        _texts = texts; _rebuild = rebuild;
        _set = set;
        _renderer = renderer;
        _statsLookup = statsLookup;
        _calibrationLookup = calibrationLookup;
        _statCodes = statCodes;
        _statLabels = statLabels ?? new Dictionary<string, string>(StringComparer.Ordinal);
        _minSample = minSample;

        _set.TableOpened += OnOpened;
        _set.TableMoved += OnMoved;
        _set.TableClosed += OnClosed;
        _set.TableObscured += OnObscured;
        _set.TableRevealed += OnRevealed;
        _renderer.OwnershipRefused += OnOwnershipRefused;
        // Every change of rebuild state repaints all windows so the in-progress flag and stats
        // stay current.
        _rebuild.Changed += RefreshAll;
    }

    private void OnOpened(TrackedTable t)
    {
        // Stored before building the view, so HasOpenWindow and refreshes see the new bounds.
        _open[t.Handle] = t;
        _renderer.Create(Shown(BuildView(t)));
    }

    private void OnMoved(TrackedTable t)
    {
        _open[t.Handle] = t;
        _renderer.Update(Shown(BuildView(t)));
    }

    // Il rettangolo resta creato, solo non visibile finché il tavolo non torna sopra.
    private void OnObscured(TrackedTable t)
    {
        _renderer.SetVisible(t.Handle, false);
        Hide(t.Handle, true);
    }

    private void OnRevealed(TrackedTable t)
    {
        if (_blocked.Contains(t.Handle)) return; // negato dal renderer: resta non visibile
        _renderer.SetVisible(t.Handle, true);
        Hide(t.Handle, false);
    }

    // Una finestra già chiusa è irrilevante: il prossimo `Create` sullo stesso handle riparte pulito.
    private void OnOwnershipRefused(nint handle)
    {
        if (!_open.TryGetValue(handle, out var t)) return;
        // Refusals for unknown or already blocked handles are dropped, so HudBlocked fires at most
        // once per handle while it stays open.
        if (!_blocked.Add(handle)) return; // già noto: niente allarme ripetuto
        _renderer.SetVisible(handle, false);
        Hide(handle, true);
        HudBlocked?.Invoke(t);
    }

    private void OnClosed(TrackedTable t)
    {
        // The handle is removed before HasOpenWindow runs. Otherwise the closing window would
        // count as still open and per-table data would never be freed.
        _open.Remove(t.Handle);
        _blocked.Remove(t.Handle);
        // Seating, stake and format are kept while another window of the same table is still open.
        if (!HasOpenWindow(t.Table))
        {
            // Niente tavolo aperto → nessuno stake né formato cui appoggiarsi: seating compreso.
            _seating.Remove(t.Table);
            _stake.Remove(t.Table);
            _format.Remove(t.Table);
        }
        _renderer.Destroy(t.Handle);
        _hidden.Remove(t.Handle);
        if (_shown.Remove(t.Handle)) Publish();
    }

    private void Hide(nint handle, bool hidden)
    {
        if (hidden ? _hidden.Add(handle) : _hidden.Remove(handle)) Publish();
    }

    private OverlayView Shown(OverlayView view)
    {
        _shown[view.Handle] = view;
        Publish();
        return view;
    }

    private void Publish()
    {
        Views = [.. _shown.Values];
        Hidden = [.. _hidden];
        ViewsChanged?.Invoke();
    }

    private bool HasOpenWindow(TableRef table)
    {
        foreach (var tt in _open.Values) if (tt.Table.Equals(table)) return true;
        return false;
    }

    /// <summary>Aggiorna il seating di un tavolo e ridisegna le finestre aperte di quel tavolo.</summary>
    public void UpdateSeating(TableSeating ts)
    {
        // Format is stored here. Until the first call, Reads returns null and no stats are shown
        // for this table.
        _seating[ts.Table] = ts.Seating;
        _stake[ts.Table] = ts.StakeLevel;
        _format[ts.Table] = ts.Format;
        foreach (var tt in _open.Values)
            if (tt.Table.Equals(ts.Table)) _renderer.Update(Shown(BuildView(tt)));
    }

    /// <summary>
    /// Ridipinge tutte le finestre aperte sotto lo stesso id. Chiamato anche a ogni cambio di
    /// stato della ricostruzione delle statistiche.
    /// </summary>
    public void RefreshAll()
    {
        foreach (var tt in _open.Values) _renderer.Update(Shown(BuildView(tt)));
    }

    /// <summary>Riconfigura le stat mostrate e ridipinge sotto lo stesso id.</summary>
    public void SetStatCodes(IReadOnlyList<string> statCodes)
    {
        // A null or empty list is ignored, keeping the current codes so the panel never loses all
        // its stats.
        if (statCodes is null || statCodes.Count <= 0) return;
        _statCodes = statCodes;
        RefreshAll();
    }

    /// <summary>
    /// Etichette personalizzate, aggiornabili a caldo come <see cref="SetStatCodes"/>:
    /// ridipinge le finestre già aperte senza ricrearle.
    /// </summary>
    public void SetStatLabels(IReadOnlyDictionary<string, string> statLabels)
    {
        // A null argument resets to no overrides, so every label falls back to its default.
        _statLabels = statLabels ?? new Dictionary<string, string>(StringComparer.Ordinal);
        RefreshAll();
    }

    /// <summary>
    /// La calibrazione va letta per piattaforma del tavolo.
    /// </summary>
    private OverlayView BuildView(TrackedTable t)
    {
        // With no seating known yet, the view has no seat boxes and a ring size of 0, and only the
        // window rectangle is drawn.
        IReadOnlyList<SeatBox> boxes = Array.Empty<SeatBox>();
        var ringSize = 0;
        if (_seating.TryGetValue(t.Table, out var seating))
        {
            ringSize = seating.RingSize;
            var bounds = t.Bounds;
            boxes = SeatHudProjector.Project(
                bounds,
                seating,
                nick => Reads(t.Table, nick),
                _statCodes, _minSample, default(SeatRotation),
                _calibrationLookup?.Invoke(t.Table.PlatformCode, seating.RingSize),
                code => HudLabels.Resolve(code, _statLabels),
                _stake.GetValueOrDefault(t.Table),
                _texts(),
                _rebuild.InProgress);
        }
        // The bounds are read from the tracked window each time, so a move alone repositions the
        // boxes.
        return new OverlayView(t.Handle, t.Bounds, boxes, t.Table, ringSize);
    }

    private FormatCounters? Reads(TableRef table, string nick)
    {
        // Senza HH riconosciuto per questo tavolo non si deduce nulla: niente formato, niente stat.
        var format = _format.GetValueOrDefault(table);
        // A missing format yields null stats for every nick instead of guessing a format.
        return format is null ? null : _statsLookup(table.PlatformCode, nick, format);
    }

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops, so handlers are not unhooked twice and the renderer
        // is disposed only once.
        if (_disposed) return;
        _disposed = true;
        _set.TableOpened -= OnOpened;
        _set.TableMoved -= OnMoved;
        _set.TableClosed -= OnClosed;
        _set.TableObscured -= OnObscured;
        _set.TableRevealed -= OnRevealed;
        _renderer.OwnershipRefused -= OnOwnershipRefused;
        _rebuild.Changed -= RefreshAll;
        // The renderer is disposed here, so the manager owns its lifetime once constructed.
        _renderer.Dispose();
    }
}
