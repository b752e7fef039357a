namespace MelraNo.Core.Parsing;

/// <summary>Un tavolo di una piattaforma, identificato dalla sua chiave (il nome del tavolo).</summary>
public sealed record TableRef(string PlatformCode, string TableKey);
