using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>Saves a text file where zenity's save dialog says.</summary>
public sealed class FileSaveService : IFileSaveService
{
    public string? SaveText(string suggestedFileName, string content)
    {
        var path = Zenity.Ask("--file-selection", "--save", "--confirm-overwrite", "--filename=" + suggestedFileName);
        if (path is null) return null;
        File.WriteAllText(path, content);
        return path;
    }
}
