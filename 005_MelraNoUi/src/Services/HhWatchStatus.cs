namespace MelraNo.Ui.Services;

/// <summary>
/// Quanto degli HH configurati e' stato preso in carico davvero, contati insieme: due letture separate si contraddicono proprio quando serve di piu'.
/// </summary>
public sealed record HhWatchStatus(int Configured, int Watched)
{
    public static readonly HhWatchStatus Off = new(0, 0);
    /// <summary>
    /// True whenever nothing is watched, even if folders are configured, for example 3 configured
    /// and 0 watched.
    /// </summary>
    public bool Silent => Watched == 0;
}
