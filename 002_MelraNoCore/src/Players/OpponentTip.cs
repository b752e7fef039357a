namespace MelraNo.Core.Players;

/// <summary>Un consiglio su come giocare contro un avversario: tono, icona e testo da tradurre con i suoi argomenti.</summary>
public sealed record OpponentTip(TipTone Tone, string Icon, string Code, IReadOnlyList<object> Args);
