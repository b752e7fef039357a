using System.Runtime.CompilerServices;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Il termine di recesso dei contratti conclusi: l'ultimo giorno utile e l'istante in cui la finestra si chiude.
/// </summary>
public static class WithdrawalWindow
{
    /// <summary>
    /// These strings are compared ordinally, so their case and spelling must match the stored
    /// values exactly.
    /// </summary>
    public const string KindRegistration = "registration";
    public const string KindSubscription = "subscription";
    public const string KindChange = "change";
    public const string KindPack = "pack";

    /// <summary>Le quattro azioni concluse che aprono il recesso.</summary>
    public static readonly IReadOnlyList<string> Kinds = [KindRegistration, KindSubscription, KindChange, KindPack];

    /// <summary>
    /// Calendar days counted from the conclusion date, before the weekend shift and the margin are
    /// applied.
    /// </summary>
    public const int Days = 14;

    /// <summary>
    /// Giorni feriali aggiunti come margine dopo la scadenza del termine.
    /// </summary>
    public const int HolidayAllowanceDays = 1;

    /// <summary>
    /// Fuso più avanti considerato (+03:00): la giornata in cui il contratto è concluso si conta dalla data più tarda possibile,
    /// così il termine non si accorcia mai.
    /// </summary>
    public const int LatestEuOffsetHours = 3;

    /// <summary>Fuso più indietro considerato (-01:00): l'ultimo giorno finisce quando finisce anche in quel fuso.</summary>
    public const int EarliestEuOffsetHours = -1;

    /// <summary>Solo la registrazione non richiede il nome.</summary>
    public static bool NameRequired(string kind) => !string.Equals(kind, KindRegistration, StringComparison.Ordinal);

    /// <summary>
    /// Ordinal and case-sensitive; a null kind is treated as unknown instead of throwing.
    /// </summary>
    public static bool IsKnownKind(string kind) => kind is not null && Kinds.Contains(kind);

    /// <summary>
    /// L'ultimo giorno in cui il contratto si può rescindere: <see cref="Days"/> giorni di calendario contati dalla data
    /// in cui è stato concluso, letta nel fuso più avanti (+03:00), così da non accorciare mai il termine di nessuno.
    ///
    /// Se la scadenza cade di sabato o di domenica slitta al lunedì; poi si aggiungono
    /// <see cref="HolidayAllowanceDays"/> giorni feriali di margine.
    /// </summary>
    public static DateOnly LastDay(DateTime concludedAtUtc)
    {
        // Data di conclusione nel fuso +03:00, poi i giorni del termine e il margine, saltando i fine settimana.
        var firstMomentLocal = DateOnly.FromDateTime(AsUtc(concludedAtUtc).AddHours(3));
        // The deadline moves off a weekend first, and only then is the margin added.
        var lastDay = NextWorkingDay(firstMomentLocal.AddDays(Days));
        // Each margin day also skips weekends: a deadline falling on Friday with one margin day
        // moves to Monday.
        for (var i = 0; i < HolidayAllowanceDays; i++)
            lastDay = NextWorkingDay(lastDay.AddDays(1));
        return lastDay;
    }

    /// <summary>Il momento esatto in cui la finestra si chiude: l'ultimo giorno contato per intero, quindi fino alle <c>01:00 UTC</c> di quello successivo.</summary>
    public static DateTime ClosesAtUtc(DateTime concludedAtUtc)
    {
        var lastDay = LastDay(concludedAtUtc);
        // Adding one hour to the next UTC midnight means the window stays open through the whole
        // last day in the -01:00 zone.
        lastDay = lastDay.AddDays(1); // L'ultimo giorno finisce alle 01:00 UTC del giorno dopo, cioè a mezzanotte nel fuso -01:00.
        return lastDay.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc).AddHours(1);
    }

    /// <summary>
    /// The start is inclusive and the close is exclusive, so an instant exactly at ClosesAtUtc is
    /// already outside the window.
    /// </summary>
    public static bool IsOpen(DateTime concludedAtUtc, DateTime nowUtc)
        => AsUtc(concludedAtUtc) <= AsUtc(nowUtc) && AsUtc(nowUtc) < ClosesAtUtc(concludedAtUtc);

    /// <summary>
    /// Un termine che cade di sabato o di domenica slitta al primo giorno feriale successivo.
    /// </summary>
    private static DateOnly NextWorkingDay(DateOnly day)
    {
        var weekday = day.DayOfWeek;
        if (weekday is DayOfWeek.Sunday)      return day.AddDays(1); // Domenica: si passa al lunedì.
        if (weekday is DayOfWeek.Saturday)    return day.AddDays(2); // Sabato: si passa al lunedì.
        return day;                                      // Giorno feriale: il termine non si sposta.
    }

    /// <summary>
    /// Un istante non ha fuso: confrontare un UTC con un <c>Local</c> lo segna nel fuso sbagliato e sposta la finestra.
    /// <c>Unspecified</c> è letto come UTC.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind is not DateTimeKind.Local ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
}
