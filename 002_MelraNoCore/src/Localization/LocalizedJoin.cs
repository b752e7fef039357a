namespace MelraNo.Core.Localization;

/// <summary>Più testi da tradurre, uniti da un separatore.</summary>
public sealed record LocalizedJoin(IReadOnlyList<LocalizedText> Parts, string Separator);
