namespace MelraNo.Core.Parsing;

/// <summary>Dove un client scrive le hand history: una radice, un percorso (con <c>*</c>) e quanti livelli scendere.</summary>
public sealed record HhLocationHint(HhRoot Root, string Pattern, int Depth);
