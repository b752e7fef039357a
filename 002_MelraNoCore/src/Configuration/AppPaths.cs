namespace MelraNo.Core.Configuration;

/// <summary>Dove l'app tiene i suoi dati: una cartella per utente sotto i dati locali dell'OS, una per ambiente.</summary>
public static class AppPaths
{
    /// <summary>Variabile d'ambiente che sposta la cartella dei dati (prove, installazioni portatili).</summary>
    public const string DataDirectoryVariable = "MELRANO_DATA_DIR";

    public static string ResolveDataDirectory(AppEnvironment env)
    {
        var overridden = Environment.GetEnvironmentVariable(DataDirectoryVariable);
        if (!string.IsNullOrWhiteSpace(overridden)) return overridden;
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        return Path.Combine(root, env == AppEnvironment.Production ? "MelraNo" : "MelraNo.Dev");
    }
}
