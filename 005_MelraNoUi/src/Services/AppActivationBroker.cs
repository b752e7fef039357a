namespace MelraNo.Ui.Services;

/// <summary>
/// Ponte dall'involucro desktop alla pagina: l'host alza l'evento quando la finestra va riattivata e chi e' in ascolto reagisce.
/// </summary>
public sealed class AppActivationBroker
{
    public event Action? Activated;
    /// <summary>
    /// Handlers run synchronously on the caller's thread; with no subscribers the call does
    /// nothing.
    /// </summary>
    public void Raise() => Activated?.Invoke();
}
