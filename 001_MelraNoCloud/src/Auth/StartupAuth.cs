using System.Text.Json.Serialization;

namespace MelraNo.Cloud.Auth;

/// <summary>
/// The outcome of the startup session check against the tracker's cloud identity.
/// </summary>
public enum StartupAuth
{
    /// <summary>A valid session — background sync may run and items show cloud state.</summary>
    Authenticated,

    /// <summary>Logged out — the login gate blocks, no background traffic at all.</summary>
    NeedsLogin,

    /// <summary>
    /// A stored session that could not be validated because the cloud is simply unreachable —
    /// NEVER deleted; offline startup continues locally, the gate returns once it answers.
    /// </summary>
    Offline
}
