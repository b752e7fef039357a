using System.Text.RegularExpressions;
using MelraNo.Core.Notifications;

namespace MelraNo.Core.Privacy;

/// <summary>
/// Il PDF dei Termini di Servizio, in <b>entrambe</b> le lingue, da allegare alle email.
///
/// Non si genera nulla qui: i byte arrivano già pronti, vengono controllati alla creazione contro il nome che porta la versione
/// e restano in memoria per gli invii.
/// </summary>
public sealed partial class TermsDocument
{
    /// <summary>Il tipo MIME del PDF, uguale in entrambe le lingue.</summary>
    public const string ContentType = "application/pdf";

    // I PDF per nome di file, tenuti in memoria.
    private readonly Dictionary<string, byte[]> _files;

    /// <summary>
    /// I PDF caricati con l'applicativo: il nome porta anche la versione, così basta il nome per capire a quale data si riferisce.
    ///
    /// Controlla che ogni nome sia valido e che, per la versione <i>in vigore</i>, ci siano tutti e due i PDF.
    /// Quelli di versioni precedenti restano: chi aveva accettato una vecchia versione deve poterla riavere identica.
    /// </summary>
    public TermsDocument(IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        foreach (var name in files.Keys)
        {
            var match = Name().Match(name);
            // A match must cover the whole name; a valid name with extra text before or after it
            // is rejected.
            if (!match.Success || match.Length != name.Length)
                throw new ArgumentException("Nome di PDF dei Termini non valido: " + name + ".", nameof(files));
        }
        // The dictionary is copied with ordinal comparison, so lookups are case-sensitive whatever
        // comparer the caller used.
        _files = new Dictionary<string, byte[]>(files, StringComparer.Ordinal);
        // Both languages of the version currently in force must be present; older versions are
        // optional.
        foreach (var italian in new[] { true, false })
            if (!_files.ContainsKey(FileName(italian)))
                throw new ArgumentException(
                    "Manca " + FileName(italian)
                    + ": i PDF della versione in vigore vanno rigenerati (tools/legal-pdf.ps1).",
                    nameof(files));
    }

    /// <summary>I nomi dei PDF disponibili.</summary>
    public IReadOnlyCollection<string> FileNames => _files.Keys;

    /// <summary>Il PDF della versione <i>in vigore</i>, in italiano o in inglese.</summary>
    public EmailAttachment Current(bool italian) => Attachment(FileName(italian));

    /// <summary>
    /// Il PDF nominato nel corpo del messaggio, quindi non per forza quello in vigore oggi.
    /// <c>null</c> se il corpo nomina più di un PDF, nessuno, o uno non caricato.
    /// </summary>
    public EmailAttachment? NamedIn(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Repeated mentions of the same file count once, but two different names make the result
        // ambiguous and give null.
        var names = Name().Matches(body).Select(m => m.Value).Distinct(StringComparer.Ordinal).ToList();
        return names.Count is not 1 || !_files.ContainsKey(names[0]) ? null : Attachment(names[0]);
    }

    /// <summary>Come si chiama il file nella lingua data, per la versione in vigore: <c>IxteTro-Termini-2026-10-12.pdf</c>.</summary>
    public static string FileName(bool italian) => FileName(italian, LegalSite.TermsVersion);

    /// <summary>
    /// Must keep producing names that the Name pattern accepts, otherwise the constructor and
    /// NamedIn will reject them.
    /// </summary>
    public static string FileName(bool italian, string version)
        => "IxteTro-" + (italian ? "Termini" : "Terms") + "-" + version + ".pdf";

    /// <summary>
    /// The stored array is passed through as is, so every attachment for a name shares the same
    /// bytes.
    /// </summary>
    private EmailAttachment Attachment(string name) => new(name, ContentType, _files[name]);

    // Il nome di un PDF dei Termini, con la data della versione.
    [GeneratedRegex(@"IxteTro-(?:Termini|Terms)-\d{4}-\d{2}-\d{2}\.pdf", RegexOptions.CultureInvariant)]
    private static partial Regex Name();
}
