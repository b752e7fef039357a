namespace MelraNo.Cloud;

/// <summary>I tempi letti dal server sono UTC: un valore senza tipo si marca UTC, uno locale si converte.</summary>
public static class WireTime
{
    public static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    public static DateTime? ToUtc(DateTime? value) => value is { } v ? ToUtc(v) : null;
}
