namespace MelraNo.Ui.Services;

/// <summary>
/// Identita' di questa installazione: <see cref="DeviceId"/> e' l'identita' scambiata col cloud, <see cref="DatabasePath"/> il file dell'archivio che la accompagna.
/// </summary>
public sealed class DeviceInfo
{
    public DeviceInfo(string deviceId) => DeviceId = deviceId;
    public string DeviceId { get; }
    /// <summary>
    /// Settable after construction, so it may still be null while DeviceId is always set.
    /// </summary>
    public string? DatabasePath { get; set; }
}
