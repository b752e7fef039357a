namespace MelraNo.Ui.Services;

/// <summary>
/// Host-specific "pick the Hand-History folder" action. It lives in <b>Ui</b> because Blazor calls
/// it, while the host project implements it.
/// </summary>
public interface IFolderPickerService
{
    /// <summary>Shows the OS folder dialog and returns the chosen path, or <c>null</c> if cancelled.</summary>
    string? PickFolder();
}
