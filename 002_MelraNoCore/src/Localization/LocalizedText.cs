namespace MelraNo.Core.Localization;

/// <summary>Un testo da tradurre: la chiave del catalogo e gli argomenti del formato.</summary>
public sealed record LocalizedText(string Code, params object?[] Args);
