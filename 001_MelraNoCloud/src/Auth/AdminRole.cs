using System.Text;
using System.Text.Json;

namespace MelraNo.Cloud.Auth;

/// <summary>
/// Riconosce il ruolo amministratore da <c>app_metadata</c> (<c>role == "admin"</c>), sia come JSON
/// a sé sia come claim di un JWT. Serve solo a mostrare o nascondere voci della UI:
/// l'autorizzazione resta al backend.
/// </summary>
public static class AdminRole
{
    public const string AppMetadataClaim = "app_metadata";
    public const string RoleProperty = "role";
    public const string AdminValue = "admin";

    /// <summary><paramref name="appMetadataJson"/> è JSON (l'oggetto <c>app_metadata</c>)
    /// con <c>role == "admin"</c>.</summary>
    public static bool IsAdminAppMetadata(string? appMetadataJson)
    {
        if (string.IsNullOrWhiteSpace(appMetadataJson))
        {
            return false;
        }
        try
        {
            using var doc = JsonDocument.Parse(appMetadataJson);
            return RoleIsAdmin(doc.RootElement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary><paramref name="accessToken"/> è un JWT con
    /// <c>app_metadata.role == "admin"</c>. Solo lettura del claim: <b>non</b> verifica la
    /// firma — è la UI che nasconde la voce, mai l'autorizzazione.</summary>
    public static bool IsAdminJwt(string? accessToken)
    {
        var payload = DecodePayloadJson(accessToken);
        if (payload is null)
        {
            return false;
        }
        try
        {
            using var doc = JsonDocument.Parse(payload);
            // The payload must be a JSON object; a JWT whose payload is an array or scalar is not
            // admin.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(AppMetadataClaim, out var appMetadata)
                   && RoleIsAdmin(appMetadata);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool RoleIsAdmin(JsonElement appMetadata)
        => appMetadata.ValueKind == JsonValueKind.Object
           && appMetadata.TryGetProperty(RoleProperty, out var role)
           && role.ValueKind == JsonValueKind.String
           && role.GetString() == AdminValue;

    private static string? DecodePayloadJson(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }
        var parts = token.Split('.');
        // Requires exactly header, payload and signature segments; the signature itself is never
        // checked.
        if (parts.Length != 3)
        {
            return null;
        }
        // Converts base64url to standard base64 and restores the padding that JWT segments omit; a
        // length of 4n+1 cannot come from any byte sequence.
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        switch (payload.Length % 4)
        {
            case 2: payload += "=="; break;
            case 3: payload += "="; break;
            case 1: return null; // lunghezza impossibile
        }
        try
        {
            // Invalid base64 or non-UTF-8 bytes end in null rather than an exception reaching the
            // UI.
            return Encoding.UTF8.GetString(Convert.FromBase64String(payload));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
