using MelraNo.Core.Hands;
using MelraNo.Core.Parsing;

namespace MelraNo.Core.Tracking;

/// <summary>Trasforma l'ultima mano letta di un tavolo seguito nella sua disposizione (<see cref="TableSeating"/>).</summary>
public sealed class LiveSeatingService : IDisposable
{
    private readonly LiveTableSet _tables;
    private readonly IReadOnlyList<IHandHistoryParser> _parsers;
    /// <summary>L'ultima disposizione per tavolo, anche di un tavolo la cui finestra non è ancora vista.</summary>
    private readonly Dictionary<TableRef, TableSeating> _latest = new();

    public event Action<TableSeating>? SeatingChanged;

    public LiveSeatingService(LiveTableSet tables, IEnumerable<IHandHistoryParser> parsers)
    {
        _tables = tables;
        _parsers = [.. parsers];
        _tables.TableAppeared += OnAppeared;
        _tables.TableGone += OnGone;
    }

    /// <summary>
    /// Un file di hand history appena importato: la sua ultima mano leggibile dà la disposizione
    /// del suo tavolo. Un file che nessun parser riconosce non cambia nulla.
    /// </summary>
    public void OnFileImported(string fileText)
    {
        var parser = _parsers.FirstOrDefault(p => p.RecognizesText(fileText));
        if (parser is null) return;
        var blocks = parser.SplitHands(fileText);
        for (var i = blocks.Count - 1; i >= 0; i--)
        {
            if (parser.IsExcludedBlock(blocks[i])) continue;
            if (parser.BuildModel(blocks[i]) is { } hand) { OnHand(hand); return; }
        }
    }

    /// <summary>L'ultima mano di un tavolo: se il tavolo ha una finestra seguita, la disposizione è annunciata subito.</summary>
    public void OnHand(HandModel hand)
    {
        var parser = _parsers.FirstOrDefault(p => p.Code == hand.PlatformCode);
        if (parser is null) return;
        var ring = hand.MaxPlayers ?? hand.Seats.Max(s => s.Number);
        var seats = hand.Seats
            .Select(s => new SeatedPlayer(parser.SeatSlot(s.Number, ring), s.Name, s.Name == hand.Hero))
            .ToList();
        var table = new TableRef(hand.PlatformCode, hand.TableName);
        var ts = new TableSeating(table, new Seating(ring, seats), StakeLevel.FromBigBlind(hand.Bb), hand.Format);
        _latest[table] = ts;
        if (_tables.Tables.Any(t => t.Table.Equals(table))) SeatingChanged?.Invoke(ts);
    }

    // The window may show up after its hand was read: the kept seating is announced then.
    private void OnAppeared(TableRef table)
    {
        if (_latest.TryGetValue(table, out var ts)) SeatingChanged?.Invoke(ts);
    }

    private void OnGone(TableRef table) => _latest.Remove(table);

    public void Dispose()
    {
        _tables.TableAppeared -= OnAppeared;
        _tables.TableGone -= OnGone;
    }
}
