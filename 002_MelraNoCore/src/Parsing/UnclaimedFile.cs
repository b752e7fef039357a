namespace MelraNo.Core.Parsing;

/// <summary>Classifica un file che nessun parser riconosce.</summary>
public static class UnclaimedFile
{
    /// <summary>
    /// Vuoto, o file del client ancora senza mani: nulla. Un nome di file da hand history di una
    /// piattaforma (prima quella attesa): hand history non letta di quella piattaforma. Altrimenti estraneo.
    /// </summary>
    public static (UnclaimedFileKind Kind, string? Platform) Classify(HandParserRegistry registry, string text, string? sourceFile, string? expectedPlatform)
    {
        if (string.IsNullOrWhiteSpace(text) || registry.Enabled.Any(p => p.IsEmptyOwnFile(text))) return (UnclaimedFileKind.None, null);
        var name = Path.GetFileName(sourceFile);
        var owner = string.IsNullOrEmpty(name) ? null
            : registry.Enabled.OrderBy(p => p.Code == expectedPlatform ? 0 : 1).FirstOrDefault(p => p.IsHhFileName(name));
        return owner is null ? (UnclaimedFileKind.Foreign, null) : (UnclaimedFileKind.UnclaimedHandHistory, owner.Code);
    }
}
