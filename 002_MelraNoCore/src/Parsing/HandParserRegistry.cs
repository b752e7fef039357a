namespace MelraNo.Core.Parsing;

/// <summary>I parser registrati: a chi appartiene un testo, le etichette, le estensioni dei file.</summary>
public sealed class HandParserRegistry
{
    private readonly IReadOnlyList<IHandHistoryParser> _all;

    public HandParserRegistry(IEnumerable<IHandHistoryParser> parsers) => _all = [.. parsers];

    /// <summary>I parser attivi, nell'ordine di registrazione.</summary>
    public IReadOnlyList<IHandHistoryParser> Enabled => [.. _all.Where(p => p.Enabled)];

    /// <summary>Le estensioni di tutti i parser attivi, senza ripetizioni.</summary>
    public IReadOnlyList<string> AllFileExtensions => [.. Enabled.SelectMany(p => p.HhFileExtensions).Distinct(StringComparer.OrdinalIgnoreCase)];

    public IHandHistoryParser? Get(string? code) => _all.FirstOrDefault(p => p.Code == code);

    /// <summary>Il nome della piattaforma; il codice stesso se nessun parser lo porta.</summary>
    public string Label(string? code) => Get(code)?.Label ?? code ?? "";

    public IReadOnlyList<string> FileExtensionsFor(string code) => Get(code)?.HhFileExtensions ?? [];

    /// <summary>Il primo parser attivo che riconosce il testo come sue hand history.</summary>
    public IHandHistoryParser? RecognizeText(string text) => Enabled.FirstOrDefault(p => p.RecognizesText(text));

    /// <summary>
    /// Il parser del cui marchio il testo porta il segno senza che alcun parser attivo lo legga: un
    /// client o un formato di quella piattaforma che non si importa. Un file vuoto del client non conta.
    /// </summary>
    public IHandHistoryParser? DetectForeignBrand(string text) =>
        RecognizeText(text) is null ? _all.FirstOrDefault(p => p.ContainsBrandMarker(text) && !p.IsEmptyOwnFile(text)) : null;

    /// <summary>Il numero di mano che il frammento nomina nella sintassi di una piattaforma attiva.</summary>
    public string? HandIdInFragment(string text) => Enabled.Select(p => p.HandIdInFragment(text)).FirstOrDefault(id => id is not null);
}
