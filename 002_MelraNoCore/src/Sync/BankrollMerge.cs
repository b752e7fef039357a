/*
 * Builds a two-way sync plan for bankroll movements and snapshots by matching local and cloud rows
 * on id. Both public overloads hand their id and timestamp selectors to one generic routine, which
 * returns the rows to apply locally and the rows to push. A row whose two copies carry equal
 * timestamps lands in neither list.
 */
using System.Globalization;

namespace MelraNo.Core.Sync;

/// <summary>
/// Fusione del bankroll per id, l'ultima scrittura vince (<c>updated_at</c>): una riga solo nel
/// cloud o più recente lì si applica in locale; una riga solo locale o più recente qui si invia.
/// </summary>
public static class BankrollMerge
{
    public static BankrollPlan<BankrollMovementRow> Plan(
        IReadOnlyList<BankrollMovementRow> local, IReadOnlyList<BankrollMovementRow> remote)
        => Plan(local, remote, r => r.Id, r => r.UpdatedAt);

    public static BankrollPlan<BankrollSnapshotRow> Plan(
        IReadOnlyList<BankrollSnapshotRow> local, IReadOnlyList<BankrollSnapshotRow> remote)
        => Plan(local, remote, r => r.Id, r => r.UpdatedAt);

    private static BankrollPlan<T> Plan<T>(IReadOnlyList<T> local, IReadOnlyList<T> remote,
        Func<T, string> id, Func<T, string> updatedAt)
    {
        // When an id appears more than once in a list, the last row with that id stands for it;
        // ids compare ordinally, so they are case-sensitive.
        var remoteById = remote.GroupBy(id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        var localById = local.GroupBy(id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        var apply = remoteById.Values
            .Where(r => !localById.TryGetValue(id(r), out var l) || Newer(updatedAt(r), updatedAt(l)))
            .ToList();
        var push = localById.Values
            .Where(l => !remoteById.TryGetValue(id(l), out var r) || Newer(updatedAt(l), updatedAt(r)))
            .ToList();
        return new BankrollPlan<T>(apply, push);
    }

    /// <summary>
    /// Timestamps compare as instants, with a missing offset read as UTC, so the same moment
    /// written with "Z" and with "+00:00" is not newer. If either text fails to parse, plain
    /// ordinal text order decides instead.
    /// </summary>
    private static bool Newer(string a, string b)
        => DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var x)
           && DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var y)
            ? x > y
            : string.CompareOrdinal(a, b) > 0;
}
