using System.Runtime.CompilerServices;

namespace MelraNo.Core.Subscriptions;

/// <summary>Misura rimborsata nel modulo e nella restituzione.</summary>
public enum RefundMeasure
{
    /// <summary>Analisi incluse: crediti non ancora consumati.</summary>
    Credits,

    /// <summary>Classifica: giorni di accesso ancora da godere.</summary>
    Days,
}

/// <summary>Con quanto un pagamento sarebbe stato rimborsato nel recesso, e perché.</summary>
public sealed record RefundLine(
    string Label,
    long PaidCents,
    RefundMeasure Measure,
    decimal Unused,
    decimal Covered,
    long RefundCents);

/// <summary>Il modulo, riga per riga.</summary>
public sealed record RefundStatement(IReadOnlyList<RefundLine> Lines)
{
    /// <summary>La somma da restituire è la somma delle righe: non c'è ricalcolo finale che possa discostarsene.</summary>
    public long TotalCents => Lines.Sum(l => l.RefundCents);
}

/// <summary>
/// Il modulo di recesso, in funzione pura: nessuna scrittura, nessun orologio, nessun DB.
/// Serve sia a mostrare quanto verrebbe restituito prima ancora di procedere, sia a
/// scrivere nel modulo la stessa cifra che poi viene effettivamente restituita.
/// </summary>
public static class WithdrawalRefund
{
    /// <summary>Una riga a crediti: restituito il pagato per il non usato, con arrotondamento per eccesso.</summary>
    /// <param name="coveredCredits">
    /// Il paniere pagato, <b>non</b> il piano corrente: il piano può essere stato cambiato dopo questo pagamento
    /// e il piano è al massimo un tetto in più.
    /// </param>
    public static RefundLine ByCredits(string label, long paidCents, long coveredCredits, long unusedCredits)
    {
        // A zero or negative basket would make Share divide by zero or invert the ratio, so it is
        // rejected before any arithmetic.
        if (coveredCredits <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(coveredCredits),
                coveredCredits,
                "Un pagamento misurato in crediti ne copre almeno uno.");

        // Usage reported above the basket or below zero is clamped, so a line never refunds more
        // than was paid nor goes negative.
        var unused = Math.Clamp(unusedCredits, 0, coveredCredits);
        return new RefundLine(
            label,
            paidCents,
            RefundMeasure.Credits,
            unused,
            coveredCredits,
            Share(paidCents, unused, coveredCredits));
    }

    /// <summary>Una riga a giorni: il periodo coperto a tasso giornaliero, l'accesso arrivando fino al recesso.</summary>
    public static RefundLine ByTime(
        string label,
        long paidCents,
        DateTime coveredFromUtc,
        DateTime coveredToUtc,
        DateTime withdrawnAtUtc)
    {
        // An inverted period counts as zero length, which yields a zero refund instead of a
        // negative one.
        var covered = Math.Max(0, (coveredToUtc - coveredFromUtc).Ticks);
        // Access counts from the later of the period start and the withdrawal, so withdrawing
        // before the period begins refunds all of it.
        var accessStart = withdrawnAtUtc > coveredFromUtc ? withdrawnAtUtc : coveredFromUtc;
        var unused = Math.Clamp((coveredToUtc - accessStart).Ticks, 0, covered);
        // Checked here because Share would otherwise return the full amount when both part and
        // whole are zero.
        var refund = covered == 0 ? 0 : Share(paidCents, unused, covered);
        // Days are reported as fractional decimals, e.g. 36 hours shows as 1.5.
        return new RefundLine(label, paidCents, RefundMeasure.Days, unused / (decimal)TimeSpan.TicksPerDay, covered / (decimal)TimeSpan.TicksPerDay, refund);
    }

    /// <summary>
    /// Crediti con cui coprire i mesi pieni che restano dopo il recesso: quelli del mese in corso
    /// più il surplus mensile per ciascun mese pieno successivo.
    /// </summary>
    public static long AnnualCoverage(long currentWindowCredits, long monthlySurplus, int fullWindowsAfter)
    {
        if (currentWindowCredits < 0 || monthlySurplus < 0 || fullWindowsAfter < 0)
            throw new ArgumentOutOfRangeException(nameof(fullWindowsAfter), "Crediti e mesi non possono essere negativi.");

        // Example: 40 credits this month plus 10 surplus for each of 11 full months gives 150.
        return currentWindowCredits + monthlySurplus * fullWindowsAfter;
    }

    /// <summary>
    /// Rounds up in the customer's favour and is capped at the amount paid; e.g. 999 cents for 1 of
    /// 3 credits gives 333, and 1000 cents for 1 of 3 gives 334.
    /// </summary>
    private static long Share(long paidCents, long part, long whole)
    {
        // Nothing paid or nothing unused means no refund, which also covers negative inputs.
        if (paidCents <= 0 || part <= 0)
            return 0;

        // The whole amount is returned directly, so a full refund never depends on decimal
        // rounding.
        if (part >= whole)
            return paidCents;

        return Math.Min(
            paidCents,
            (long)decimal.Ceiling(paidCents * (decimal)part / whole));
    }
}
