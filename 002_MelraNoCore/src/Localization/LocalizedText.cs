namespace MelraNo.Core.Localization;

/// <summary>Un testo da tradurre: la chiave del catalogo e i suoi argomenti (anche altri testi da tradurre).</summary>
public sealed record LocalizedText(string Code, params object?[] Args);
