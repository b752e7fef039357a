namespace MelraNo.Core.Ai;

/// <summary>
/// One hard claim that failed grounding: the sentence it came from, what the sentence asserted, and
/// what the hand's facts say instead.
/// </summary>
public sealed record VerificationFinding(string Sentence, string Claim, string FactsSay);

/// <summary>The grounding verdict. Hard findings block the verdict, and so does any
/// <see cref="StructuralFinding"/> that carries a veto. Warnings and non-vetoing findings
/// inform but do not block. <c>Pass</c> = no findings and no vetoing check.</summary>
public sealed record VerificationResult(bool Ok,
                                        IReadOnlyList<VerificationFinding> Findings,
                                        IReadOnlyList<VerificationFinding> Warnings,
                                        IReadOnlyList<StructuralFinding> Checks)
{
    /// <summary>
    /// Shared instance with empty lists, equal to Of with empty findings, warnings and no checks.
    /// </summary>
    public static readonly VerificationResult Pass =
        new(true, Array.Empty<VerificationFinding>(), Array.Empty<VerificationFinding>(), Array.Empty<StructuralFinding>());

    /// <summary>Builds the verdict: Ok when there are no hard findings and no structural
    /// check vetoes. Missing checks count as none.</summary>
    public static VerificationResult Of(IReadOnlyList<VerificationFinding> findings,
                                        IReadOnlyList<VerificationFinding> warnings,
                                        IReadOnlyList<StructuralFinding>? checks = null)
    {
        // A null checks list becomes empty so Any and StructuralVetoes never see null, and an
        // omitted list cannot veto.
        var c = checks ?? Array.Empty<StructuralFinding>();
        // Warnings never affect Ok; only hard findings or a check that StructuralVetoPolicy.Vetoes
        // accepts make it false.
        return new VerificationResult(findings.Count == 0 && !c.Any(StructuralVetoPolicy.Vetoes),
                                      findings, warnings, c);
    }

    /// <summary>The checks that veto, by the same predicate the verdict gates on.
    /// Derived (not stored) so every 4-arg construction computes it.</summary>
    public IReadOnlyList<StructuralFinding> StructuralVetoes =>
        [.. Checks.Where(StructuralVetoPolicy.Vetoes)];
}
