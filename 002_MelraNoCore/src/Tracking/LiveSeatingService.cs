namespace MelraNo.Core.Tracking;

/// <summary>Trasforma l'ultima mano letta di un tavolo seguito nella sua disposizione (<see cref="TableSeating"/>).</summary>
public sealed class LiveSeatingService
{
    public event Action<TableSeating>? SeatingChanged;
}
