namespace MelraNo.Core.Ai;

/// <summary>Quali controlli strutturali bocciano un'analisi: solo quelli certi.</summary>
public static class StructuralVetoPolicy
{
    public static bool Vetoes(StructuralFinding finding) => finding.Certain;
}
