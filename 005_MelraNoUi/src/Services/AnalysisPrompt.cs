namespace MelraNo.Ui.Services;

/// <summary>The prompt the backend composed for an analysis, as shown to dev/admin.</summary>
public sealed record AnalysisPrompt(string System, string User)
{
    public string Combined => System + "\n\n" + User;
}
