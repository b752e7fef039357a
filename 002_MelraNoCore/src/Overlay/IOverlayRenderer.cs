namespace MelraNo.Core.Overlay;

/// <summary>Chi disegna l'HUD sopra le finestre dei tavoli: una vista per handle.</summary>
public interface IOverlayRenderer : IDisposable
{
    event Action<nint>? OwnershipRefused;
    void Create(OverlayView view);
    void Update(OverlayView view);
    void Destroy(nint handle);
    void SetVisible(nint handle, bool visible);
}
