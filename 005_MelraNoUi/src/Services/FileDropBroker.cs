namespace MelraNo.Ui.Services;

/// <summary>
/// Ponte dall'host desktop verso la pagina corrente per i file trascinati sulla finestra. Un elenco vuoto non viene inoltrato.
/// </summary>
public sealed class FileDropBroker
{
    public event Action<IReadOnlyList<string>>? FilesDropped;
    public void Raise(IReadOnlyList<string> paths)
    {
        // An empty list is dropped here, so handlers never receive zero paths.
        if (paths.Count > 0) FilesDropped?.Invoke(paths);
    }
}
