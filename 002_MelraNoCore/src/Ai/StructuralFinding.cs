namespace MelraNo.Core.Ai;

/// <summary>Un controllo strutturale sul testo dell'analisi: cosa afferma, cosa dicono i fatti, e se è un errore certo.</summary>
public sealed record StructuralFinding(string Code, string Claim, string FactsSay, bool Certain);
