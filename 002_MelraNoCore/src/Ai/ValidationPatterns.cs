using System.Text.RegularExpressions;

namespace MelraNo.Core.Ai;

/// <summary>
/// Source-generated regex for the AI validation, compiled once at build time.
/// </summary>
internal static partial class ValidationPatterns
{
    // Filler words such as "wait"/"hmm", coherence notes, and statements that
    // call the facts or the summary incoherent.
    [GeneratedRegex(
        @"(?<![\p{L}])(?:wait|hm{2,})(?![\p{L}])" +
        @"|nota\s+di\s+coerenza" +
        @"|incoerent[a-z]*[^.\n]{0,120}?(?<![\p{L}])(?:fatti|riepilogo)(?![\p{L}])" +
        @"|(?<![\p{L}])(?:fatti|riepilogo)(?![\p{L}])[^.\n]{0,120}?incoerent[a-z]*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IncoherenceNoteRegex();

    [GeneratedRegex(@"\bmin[- ]?rais\w*|\brilancio minimo\b|\bminimum raise\b")]
    private static partial Regex MinimumRaiseRegex();

    [GeneratedRegex(
        @"batt\w*\s+solo\s+da" +
        @"|solo\s+\w[\w\s'-]{0,25}\s+(?:mi|ti)\s+batt" +
        @"|praticamente lockato" +
        @"|\blockato\b" +
        @"|nessuno\s+(?:mi|ti)\s+batte" +
        @"|non\s+(?:mi|ti)\s+batte\s+null")]
    private static partial Regex LockedBeatsRegex();
}
