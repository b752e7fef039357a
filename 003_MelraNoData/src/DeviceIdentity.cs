using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>
/// Maps a <see cref="Currency"/> to and from its currency-code text.
/// </summary>
internal static class CurrencyColumn
{
    internal static string Write(Currency currency) => Currencies.Code(currency);

    /// <summary>
    /// A code FromCode does not recognise becomes the default Currency value rather than an error.
    /// </summary>
    internal static Currency Read(string code) => Currencies.FromCode(code).GetValueOrDefault();
}

/// <summary>
/// Device identity — a stable, anonymous id for this install, generated on
/// first use and persisted in the app config.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>The <see cref="AppConfig"/> key the device id is stored under.</summary>
    public const string DeviceIdKey = "device_id";

    /// <summary>
    /// Returns this device's id, generating one on first call and reusing it
    /// unchanged thereafter. <paramref name="newId"/> is injectable for tests; by
    /// default it mints a fresh UUID.
    /// </summary>
    public static string EnsureDeviceId(AppConfig config, Func<string>? newId = null)
    {
        var existing = config.Get(DeviceIdKey);
        // A blank or whitespace stored value counts as missing, so a fresh id replaces it.
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing!;
        }
        // The "D" format gives the hyphenated 36-character form.
        var generated = (newId ?? (() => Guid.NewGuid().ToString("D")))();
        config.Set(DeviceIdKey, generated);
        return generated;
    }
}
