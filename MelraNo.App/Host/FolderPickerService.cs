using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>Picks the hand-history folder with zenity's directory dialog.</summary>
public sealed class FolderPickerService : IFolderPickerService
{
    public string? PickFolder() => Zenity.Ask("--file-selection", "--directory");
}
