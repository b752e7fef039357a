using System.Text.Json;

namespace MelraNo.Cloud.Auth;

/// <summary>
/// Storico locale delle email usate per l'accesso (per la schermata auth): le <see cref="Max"/>
/// più recenti, senza duplicati, in ordine. Le email NON sono segreti. I valori grezzi NON sono mai
/// loggati qui: chi inietta uno storage decide cosa diagnosticare.
/// </summary>
public sealed class RecentLogins
{
    /// <summary>Numero massimo di voci mantenute.</summary>
    public const int Max = 5;

    private readonly IRecentLoginStorage _store;
    /// <summary>
    /// One lock serialises the load, modify and save sequence so concurrent Remember and Forget
    /// calls don't overwrite each other.
    /// </summary>
    private readonly Lock _gate;

    public RecentLogins(IRecentLoginStorage storage)
    {
        _store = storage;
        _gate = new Lock();
    }

    /// <summary>Elenco delle email recenti, dalla più recente. Store illeggibile = vuoto.</summary>
    public IReadOnlyList<string> List()
    {
        lock (_gate)
        {
            return Parse(SafeLoad());
        }
    }

    /// <summary>L'ultima email usata, oppure <c>null</c> se lo storico è vuoto.</summary>
    public string? Last => List().FirstOrDefault();

    /// <summary>Registra l'email: in testa, senza duplicati, fino a <see cref="Max"/>.</summary>
    public void Remember(string email)
    {
        lock (_gate)
        {
            // The stored list is cleaned and truncated through Parse before merging, so bad
            // entries never survive a save.
            SafeSave(With(Parse(SafeLoad()), email));
        }
    }

    /// <summary>
    /// Rimuove l'email dallo storico. Uno store irraggiungibile non lascia trapelare l'errore.
    /// </summary>
    public void Forget(string email)
    {
        lock (_gate)
        {
            // Forget saves even when the e-mail was not present, so the stored payload is
            // rewritten in its normalised form.
            SafeSave(Without(Parse(SafeLoad()), email));
        }
    }

    /// <summary>Elenco con <paramref name="email"/> in testa, senza duplicati (confronto case-insensitive), al massimo <see cref="Max"/>.</summary>
    public static IReadOnlyList<string> With(IReadOnlyList<string> current, string? email)
    {
        // Blank or null input leaves the list unchanged and nothing is reordered.
        var clean = email?.Trim();
        if (string.IsNullOrEmpty(clean)) return current;
        var next = new List<string>(Max) { clean };
        // Take(Max - 1) leaves room for the new head; with 5 stored and a new one added, the
        // oldest is dropped.
        next.AddRange(current.Where(e => !Same(e, clean)).Take(Max - 1));
        return next;
    }

    /// <summary>Elenco senza <paramref name="email"/> (stesso confronto case-insensitive di <see cref="With"/>).</summary>
    public static IReadOnlyList<string> Without(IReadOnlyList<string> current, string? email)
    {
        var clean = email?.Trim();
        if (string.IsNullOrEmpty(clean)) return current;
        // Removes every case-insensitive match, not just the first.
        return current.Where(e => !Same(e, clean)).ToList();
    }

    /// <summary>Ripristino robusto: payload assente o JSON non valido = vuoto; voci vuote e duplicati scartati. Tronca a <see cref="Max"/>.</summary>
    public static IReadOnlyList<string> Parse(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return Array.Empty<string>();
        try
        {
            // A JSON null literal deserialises to null and is treated as an empty list.
            var valoriGrezzi = JsonSerializer.Deserialize<List<string>>(payload) ?? new List<string>();
            var puliti = new List<string>();
            foreach (var raw in valoriGrezzi)
            {
                var e = raw?.Trim();
                if (string.IsNullOrEmpty(e)) continue;
                // The first spelling is kept, so "A@x" followed by "a@x" keeps "A@x".
                if (puliti.Any(c => Same(c, e))) continue;
                puliti.Add(e);
                // Truncation keeps the first Max entries, which are the most recent.
                if (puliti.Count == Max) break;
            }
            return puliti;
        }
        catch (JsonException)
        {
            // Valid JSON of another shape, such as an object, also throws JsonException and yields
            // empty.
            return Array.Empty<string>();
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Uno store che lancia all'accesso dà una lettura vuota; un salvataggio fallito va perso senza errori.</summary>
    private string? SafeLoad()
    {
        try { return _store.Load(); }
        catch (Exception) { return null; }
    }

    private void SafeSave(IReadOnlyList<string> emails)
    {
        try { _store.Save(JsonSerializer.Serialize(emails)); }
        catch (Exception) { }
    }
}
