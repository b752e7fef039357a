using System.Text.RegularExpressions;

namespace MelraNo.Core.Notifications;

/// <summary>I pezzi condivisi dei testi sul recesso: dove sta la funzione nell'app e il nome di chi recede.</summary>
public static class WithdrawalMailComposer
{
    public static string AppFunctionPath(bool italian) =>
        italian ? "Account › Abbonamento › Recesso" : "Account › Subscription › Withdrawal";

    /// <summary>Il nome ripulito: spazi compressi, niente caratteri di controllo; vuoto se non c'è.</summary>
    public static string CleanName(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? ""
            : string.Join(' ', new string(name.Where(c => !char.IsControl(c)).ToArray())
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>La dichiarazione di recesso con il nome al posto di <c>{{nome}}</c>; senza nome il segnaposto cade con la virgola che lo precede.</summary>
    public static string FillTemplate(string template, string? name) => CleanName(name) is { Length: > 0 } clean
        ? template.Replace("{{nome}}", clean)
        : Regex.Replace(template, @",?\s*\{\{nome\}\}", "");
}
