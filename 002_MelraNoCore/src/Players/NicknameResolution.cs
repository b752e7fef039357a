namespace MelraNo.Core.Players;

/// <summary>
/// Decide il nickname dell'account su una sala: quello già registrato resta; altrimenti quello che il
/// server conosce; altrimenti gli eroi contati nelle mani (uno solo si conferma o si adotta, più di uno
/// si chiedono). Finché il server non risponde non si decide nulla.
/// </summary>
public static class NicknameResolution
{
    /// <summary>Per le cartelle HH: un solo eroe si fa confermare all'utente; i nick rifiutati non si offrono.</summary>
    public static NicknameDecision ForFolder(string platformCode, string? current,
        IReadOnlyDictionary<string, string>? cloud, IReadOnlyList<HeroSighting> census, IReadOnlySet<string>? rejected)
    {
        if (Settled(platformCode, current, cloud) is { } settled) return settled;
        var candidates = Candidates(platformCode, census, rejected);
        return candidates.Count switch
        {
            0 => new NicknameDecision.Wait(),
            1 => new NicknameDecision.Confirm(candidates[0]),
            _ => new NicknameDecision.Ask(candidates),
        };
    }

    /// <summary>Per i file scelti dall'utente: un solo eroe è lui e si adotta.</summary>
    public static NicknameDecision ForChosenFiles(string platformCode, string? current,
        IReadOnlyDictionary<string, string>? cloud, IReadOnlyList<HeroSighting> census)
    {
        if (Settled(platformCode, current, cloud) is { } settled) return settled;
        var candidates = Candidates(platformCode, census, null);
        return candidates.Count switch
        {
            0 => new NicknameDecision.Wait(),
            1 => new NicknameDecision.Adopt(candidates[0].Nickname),
            _ => new NicknameDecision.Ask(candidates),
        };
    }

    private static NicknameDecision? Settled(string platformCode, string? current, IReadOnlyDictionary<string, string>? cloud)
    {
        if (!string.IsNullOrWhiteSpace(current)) return new NicknameDecision.Keep();
        if (cloud is null) return new NicknameDecision.Wait();
        return cloud.TryGetValue(platformCode, out var known) && !string.IsNullOrWhiteSpace(known)
            ? new NicknameDecision.Adopt(known)
            : null;
    }

    private static List<HeroSighting> Candidates(string platformCode, IReadOnlyList<HeroSighting> census, IReadOnlySet<string>? rejected) =>
        census.Where(s => s.PlatformCode == platformCode && rejected?.Contains(PlayerId.Normalize(s.Nickname)) != true)
            .OrderByDescending(s => s.Hands).ThenBy(s => s.Nickname, StringComparer.Ordinal)
            .ToList();
}
