using MelraNo.Core.Updates;

namespace MelraNo.Ui.Services;

/// <summary>Raised when the app learns in the background that its version is no longer accepted.</summary>
public sealed class ClientOutdatedSignal
{
    public event Action<ClientVersion?>? Raised;

    public void Raise(ClientVersion? latest) => Raised?.Invoke(latest);
}
