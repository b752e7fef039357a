namespace MelraNo.Ui;

/// <summary>Versione dell'applicazione mostrata in UI (footer, impostazioni).</summary>
public static class AppInfo
{
    /// <summary>
    /// Readonly rather than const, so other assemblies read the value at run time.
    /// </summary>
    public static readonly string Version = "1.1.0";
}
