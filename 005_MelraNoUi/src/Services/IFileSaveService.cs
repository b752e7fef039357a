namespace MelraNo.Ui.Services;

/// <summary>
/// Host-specific "save a file to disk" action for the Blazor UI. It lives in <b>Ui</b> because the
/// pages call it, while the host project implements it. Pages must allow for no implementation being
/// registered.
/// </summary>
public interface IFileSaveService
{
    /// <summary>
    /// Shows a save dialog (suggesting <paramref name="suggestedFileName"/>) and writes
    /// <paramref name="content"/> to the chosen path.
    /// </summary>
    /// <returns>the saved file path, or <c>null</c> when the user cancelled.</returns>
    string? SaveText(string suggestedFileName, string content);
}
