/*
 * Closed set of nickname decisions: keep, adopt a given name, confirm one sighting candidate, ask
 * among several candidates, or wait.
 */
using System.Collections.Generic;

namespace MelraNo.Core.Players;
public abstract record NicknameDecision
{
    /// <summary>
    /// The private constructor lets only these nested records derive, so the cases stay fixed at
    /// five.
    /// </summary>
    private NicknameDecision() { }

    public sealed record Keep           : NicknameDecision;
    public sealed record Adopt(string Nickname) : NicknameDecision;
    public sealed record Confirm(HeroSighting Candidate) : NicknameDecision;
    public sealed record Ask(IReadOnlyList<HeroSighting> Candidates) : NicknameDecision;
    public sealed record Wait           : NicknameDecision;
}
