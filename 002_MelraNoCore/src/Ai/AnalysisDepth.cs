namespace MelraNo.Core.Ai;

/// <summary>La profondità di un'analisi IA.</summary>
public enum AnalysisDepth
{
    Standard
}
