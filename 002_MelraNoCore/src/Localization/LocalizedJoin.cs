namespace MelraNo.Core.Localization;

/// <summary>Più testi tradotti uniti da un separatore, usato come argomento di un altro testo.</summary>
public sealed record LocalizedJoin(IReadOnlyList<LocalizedText> Parts, string Separator);
