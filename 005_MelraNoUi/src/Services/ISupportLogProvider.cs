namespace MelraNo.Ui.Services;

/// <summary>
/// Categorised diagnostics-log text for the Help page's "Generate support log" card, consumed by the
/// shared Blazor UI. The page resolves it as optional, since a host may register none.
/// </summary>
public interface ISupportLogProvider
{
    /// <summary>The log text for one category.</summary>
    string ForCategory(string category);
}
