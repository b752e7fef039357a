namespace MelraNo.Core.Notifications;

/// <summary>
/// Manual navigation paths through the app menu for subscription and account actions,
/// in Italian or English.
/// </summary>
public static class AppMenuPath
{
    /// <summary>
    /// The argument picks the language: true gives Italian and false gives English. " -&gt; "
    /// separates successive menu levels.
    /// </summary>
    public static string CancelRenewal(bool italian) =>
        italian ? "Piani e abbonamento -> Disdici il rinnovo" : "Plans and subscription -> Cancel renewal";

    /// <summary>
    /// The text must match the app's visible menu labels in both languages, or users cannot follow
    /// the path.
    /// </summary>
    public static string BackToBronze(bool italian) =>
        italian ? "Piani e abbonamento -> Torna al Bronzo" : "Plans and subscription -> Back to Bronze";

    /// <summary>
    /// This path is three levels deep: the menu, the action, then the confirming item.
    /// </summary>
    public static string DeleteAccount(bool italian) =>
        italian ? "Il mio account -> Elimina account -> Elimina il mio account" : "My account -> Delete account -> Delete my account";
}
