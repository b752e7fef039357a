using System;
using System.Collections.Generic;

namespace MelraNo.Core.Overlay;

/// <summary>
/// Etichette brevi mostrate ai tavoli, una per statistica. Le etichette predefinite sono il
/// ripiego e le personalizzazioni vengono limitate a 8 caratteri.
/// </summary>
public static class HudLabels
{
    /// <summary>
    /// Lunghezza massima di un'etichetta una volta risolta.
    /// </summary>
    public const int MaxLength = 8;

    /// <summary>
    /// Ordinal keys, so codes are case-sensitive. Any code missing here falls back to itself.
    /// </summary>
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        ["VPIP"] = "VPIP",
        ["PFR"] = "PFR",
        ["PREFLOP_GAP"] = "Gap",
        ["THREE_BET"] = "3bet",
        ["FOLD_TO_THREE_BET"] = "F3bet",
        ["CBET_FLOP"] = "Cbet",
        ["FOLD_TO_CBET_FLOP"] = "FCbet",
        ["WTSD"] = "WTSD",
    };

    public static string Default(string code) =>
        Defaults.GetValueOrDefault(code, code);

    /// <summary>Etichetta mostrata per <paramref name="code"/>: l'override dell'utente, oppure il predefinito.</summary>
    public static string Resolve(string code, IReadOnlyDictionary<string, string>? overrides)
    {
        // A blank or whitespace override is ignored and the default is used. Overrides longer than
        // MaxLength are cut, e.g. "FoldCbetX1" shows as "FoldCbet". Defaults are not trimmed.
        if (overrides is not null && overrides.TryGetValue(code, out var custom) && !string.IsNullOrWhiteSpace(custom))
            return custom.Length <= MaxLength ? custom : custom[..MaxLength];
        return Default(code);
    }
}
