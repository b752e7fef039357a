using System.Globalization;

namespace MelraNo.Core.Sync;

/// <summary>
/// Note di un avversario fra PC: vince l'ultima scritta (last-write-wins sul suo <c>note_updated_at</c>).
/// </summary>
public static class NoteLww
{
    /// <summary>La nota del cloud da scrivere in locale, o <c>null</c> quando quella locale è pari o più recente.</summary>
    public static (string? Note, string? UpdatedAt)? Resolve(string? localNote, string? localUpdatedAt, string? cloudNote, string? cloudUpdatedAt)
    {
        if (cloudUpdatedAt is null) return null;
        if (localUpdatedAt is not null && Compare(cloudUpdatedAt, localUpdatedAt) <= 0) return null;
        return (cloudNote, cloudUpdatedAt);
    }

    // Gli istanti si confrontano come tali (il cloud e il PC li scrivono in forme ISO diverse).
    private static int Compare(string a, string b) =>
        Parse(a) is { } x && Parse(b) is { } y ? x.CompareTo(y) : string.CompareOrdinal(a, b);

    private static DateTimeOffset? Parse(string s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
