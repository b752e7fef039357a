using MelraNo.Core.Players;

namespace MelraNo.Core.Overlay;

/// <summary>Un pezzo del testo di un posto con il suo tono; <see cref="Dim"/> per un campione ancora scarso.</summary>
public sealed record SeatTextRun(string Text, StatTone Tone, bool Dim);
