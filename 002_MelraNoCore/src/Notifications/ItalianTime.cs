using System;
using System.Globalization;

namespace MelraNo.Core.Notifications;

/// <summary>
/// Italian civil time for instructions that go out to Italian users.
/// Not Greenwich: the server stores instants, and a UTC instant printed with no offset tells
/// an Italian user a time sixty minutes out.
///
/// The zone is resolved by name, per platform — Europe/Rome on Linux/macOS, W. Europe Standard
/// Time on Windows — both of which encode the Italian DST rules; a .NET version with the
/// ICU-backed timezone data answers the first, the Windows versions the second.
/// </summary>
public static class ItalianTime
{
    static TimeZoneInfo Find()
    {
        // Tried first because it is the IANA id, which Linux and macOS runtimes answer; a runtime
        // without it throws TimeZoneNotFoundException rather than returning null.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"); }
        catch (TimeZoneNotFoundException) { /* Windows runtimes carry the Windows id instead */ }

        // No catch here: a host that knows neither id lets the exception propagate.
        return TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
    }

    /// <summary>
    /// Resolved once, when the class is first used; if neither id is found the type initializer
    /// throws and every member of the class fails from then on.
    /// </summary>
    static readonly TimeZoneInfo Zone = Find();

    /// <summary>The zone itself — for the renderer's question at the DST boundary.</summary>
    public static TimeZoneInfo TimeZone => Zone;

    /// <summary>The instant, read on Italian wall-clock time.</summary>
    public static DateTime Of(DateTimeOffset instant) =>
        TimeZoneInfo.ConvertTime(instant, Zone).DateTime;

    /// <summary>The Italian calendar day the instant falls in.</summary>
    public static DateOnly Day(DateTimeOffset instant) => DateOnly.FromDateTime(Of(instant));

    /// <summary>The Italian calendar day, as the app shows dates — <c>23/11/2023</c>.</summary>
    public static string Date(DateTimeOffset instant) =>
        Of(instant).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Italian civil date and time of an instant — <c>dd/MM/yyyy 'at' HH:mm (Italian time)</c>
    /// or the Italian spelling under it, per the user's language.
    /// </summary>
    public static string DateAndTime(DateTimeOffset instant, bool italian)
    {
        // Converted once, so date and time come from the same wall-clock reading; 22:30 UTC on
        // 23/11/2023 reads as 23:30 the same day.
        var civil = Of(instant);
        var date = civil.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var time = civil.ToString("HH:mm", CultureInfo.InvariantCulture);
        return italian ? $"{date} alle {time} (ora italiana)" : $"{date} at {time} (Italian time)";
    }
}
