namespace MelraNo.Core.Ai;

/// <summary>A poker jargon term: its code, the catalog key of its gloss and how it is written in a text.</summary>
public sealed record JargonTerm(string Code, string Key, string Pattern);
