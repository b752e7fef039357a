/*
 * Turns each app environment into one fixed server configuration, deriving the authentication and
 * table endpoints from a single base URL together with the project's public key; TryFor hands back
 * the instance built once per environment.
 */
using MelraNo.Core.Configuration;

namespace MelraNo.Cloud;

/// <summary>Indirizzi del server di autenticazione (GoTrue) e delle tabelle (PostgREST) per ambiente, con la chiave pubblica del progetto.</summary>
public sealed class SupabaseConfig
{
    private static readonly SupabaseConfig Development = new("http://localhost:5000", "dev-anon-key");
    private static readonly SupabaseConfig Production = new("https://project.supabase.example", "production-anon-key");

    public SupabaseConfig(string baseUrl, string anonKey)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("URL del server mancante.", nameof(baseUrl));
        }
        var root = baseUrl.TrimEnd('/');
        AuthUrl = root + "/auth/v1";
        RestUrl = root + "/rest/v1";
        AnonKey = anonKey;
    }

    public string AuthUrl { get; }

    public string RestUrl { get; }

    public string AnonKey { get; }

    /// <summary>
    /// Any value other than the two known environments throws instead of yielding a configuration.
    /// </summary>
    public static SupabaseConfig TryFor(AppEnvironment env) => env switch
    {
        AppEnvironment.Development => Development,
        AppEnvironment.Production => Production,
        _ => throw new ArgumentOutOfRangeException(nameof(env), env, null),
    };
}
