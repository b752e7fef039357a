using MelraNo.Core.Bankroll;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Core.Sync;

namespace MelraNo.Data;

/// <summary>
/// Consiglio per formato: un consiglio per ciascun formato giocato,
/// ognuno coi suoi stake e il suo Hero-%; il low-bankroll confluisce in
/// una voce condivisa quando i formati sono più di uno.
/// </summary>
public static class BankrollFormatAdvice
{
    /// <summary>
    /// Calcolo puro sugli input già strutturati, uno per formato.
    /// Senza input restituisce un solo consiglio senza formato.
    /// </summary>
    public static FormatAdviceSet Compute(
        long bankrollCents, IReadOnlyList<FormatAdviceInput> inputs, Brm brm, int minHands,
        Currency currency = default)
    {
        // No formats played: advice rests on the bankroll alone, with no stakes and a zero Hero-%.
        if (inputs.Count == 0)
        {
            var fallback = BankrollAdvice.ComputeBankrollAdvice(
                new BankrollAdviceInput(bankrollCents, NoHero,
                    Array.Empty<StakeRow>(),
                    new Dictionary<string, HeroPct>(StringComparer.Ordinal),
                    brm, minHands, currency));
            return new FormatAdviceSet(
                new[] { new FormatAdvice(null, 0, fallback) }, Array.Empty<LocalizedText>());
        }

        var advices = new List<FormatAdvice>(inputs.Count);
        foreach (var input in inputs)
        {
            // Throws if the general or a per-NL Hero-% belongs to another format. Mixing formats
            // would give one format's advice another format's index.
            RequireOwnFormat(input);
            var advice = BankrollAdvice.ComputeBankrollAdvice(
                new BankrollAdviceInput(bankrollCents, input.Hero, input.Stakes,
                    input.HeroByNl, brm, minHands, currency));
            advices.Add(new FormatAdvice(
                input.Format, input.Stakes.Sum(s => s.Hands), advice));
        }
        // Sorting by hands, most first, decides which format supplies the shared low-bankroll
        // entry below. The ordinal label tie-break keeps equal-hand formats in a stable order.
        advices = advices.OrderByDescending(a => a.Hands).ThenBy(a => a.Format?.Label,
            StringComparer.Ordinal).ToList();

        // With a single format there is nothing to deduplicate, so its low-bankroll entry stays in
        // its own Summary.
        if (advices.Count == 1)
            return new FormatAdviceSet(advices, Array.Empty<LocalizedText>());

        // Dedup del low-bankroll: la prima voce trovata (formato con più
        // mani) diventa condivisa e ogni formato la toglie dal proprio Summary.
        var shared = new List<LocalizedText>();
        for (var i = 0; i < advices.Count; i++)
        {
            var summary = advices[i].Advice.Summary;
            var low = summary.FirstOrDefault(s => s.Code == "bankroll.summary.low_bankroll");
            if (low is null)
                continue;
            // Only the first low-bankroll entry found is kept as shared. Later formats still drop
            // theirs, even if their wording differs.
            if (shared.Count == 0)
                shared.Add(low);
            advices[i] = advices[i] with
            {
                Advice = advices[i].Advice with
                {
                    Summary = summary.Where(s => s.Code != "bankroll.summary.low_bankroll").ToList()
                }
            };
        }
        return new FormatAdviceSet(advices, shared);
    }

    /// <summary>
    /// Compone gli input per formato dai risultati dell'hero e chiama
    /// Compute. Con una room si tengono solo le mani della sua piattaforma
    /// e valuta; entrano solo i gradini della scala NL.
    /// </summary>
    public static FormatAdviceSet Build(
        IEnumerable<HeroResultRow> heroResults, string? room, Money bankroll,
        StatsRepository stats, Brm brm, int minHands)
    {
        // Cents is null when the bankroll cannot be counted in a single currency, and buy-ins need
        // one.
        var bankrollCents = bankroll.Cents
            ?? throw new ArgumentException("I consigli contano i buy-in su un bankroll in una valuta sola.",
                nameof(bankroll));
        var source = room is null ? null : BankrollRoomCatalog.SourceOf(room);
        var ladder = ContextHash.NlLadder.ToHashSet(StringComparer.Ordinal);
        var inputs = new List<FormatAdviceInput>();
        // When a room is given but has no known source, no row matches. Inputs stay empty and the
        // formatless fallback is returned.
        foreach (var group in heroResults.Where(r => room is null
                || (source.HasValue && r.Platform == source.Value.ParserCode && r.Currency == source.Value.Currency))
            .Where(r => r.Format is not null && ladder.Contains(r.Nl!))
            .GroupBy(r => r.Format!))
        {
            var format = group.Key;
            var stakes = group.GroupBy(r => r.Nl!, StringComparer.Ordinal)
                .Select(g => new StakeRow(g.Key, g.Count(), g.Sum(r => r.NetCents))).ToList();
            var perNl = new Dictionary<string, HeroPct>(StringComparer.Ordinal);
            // Every ladder step gets an entry, including stakes never played in this format.
            foreach (var nl in ContextHash.NlLadder)
                perNl[nl] = BankrollAdvice.HeroPctFromCounters(stats.HeroIn(format, nl));
            inputs.Add(new FormatAdviceInput(
                format, stakes, BankrollAdvice.HeroPctFromCounters(stats.HeroIn(format, null)), perNl));
        }
        // A bankroll with no currency falls back to the default currency.
        return Compute(bankrollCents, inputs, brm, minHands, bankroll.Currency ?? default);
    }

    private static void RequireOwnFormat(FormatAdviceInput input)
    {
        if (input.Hero.Format != input.Format)
            throw new InvalidOperationException(
                $"Consigli del formato {input.Format?.Label ?? "nessuno"} con l'indice generale di {input.Hero.Format?.Label ?? "nessuno"}.");
        if (input.HeroByNl is null)
            return;
        foreach (var (nl, pct) in input.HeroByNl)
            if (pct.Format != input.Format)
                throw new InvalidOperationException(
                    $"Consigli del formato {input.Format?.Label ?? "nessuno"} con l'indice di {nl} di {pct.Format?.Label ?? "nessuno"}.");
    }

    private static readonly HeroPct NoHero = new(0);
}
