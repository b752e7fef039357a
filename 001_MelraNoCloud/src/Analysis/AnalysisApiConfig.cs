/*
 * Holds the AI backend base URL with trailing slashes removed and derives the analyze endpoint
 * from it. There is one fixed instance per application environment.
 */
using MelraNo.Core.Configuration;

namespace MelraNo.Cloud.Analysis;

// Base URL del backend IA per ambiente.
public sealed class AnalysisApiConfig
{
    private static readonly AnalysisApiConfig Development = new("http://localhost:5000");
    private static readonly AnalysisApiConfig Production = new("https://api.handreview.example");

    public AnalysisApiConfig(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("Base URL del backend IA mancante.", nameof(baseUrl));
        }

        // Removing trailing slashes keeps AnalyzeUrl to a single slash: a base ending in "/" or
        // "//" still yields base + "/analyze".
        BaseUrl = baseUrl.TrimEnd('/');
    }

    public string BaseUrl { get; }

    public string AnalyzeUrl => BaseUrl + "/analyze";

    /// <summary>
    /// Any environment other than Development or Production throws an exception.
    /// </summary>
    public static AnalysisApiConfig TryFor(AppEnvironment env) => env switch
    {
        AppEnvironment.Development => Development,
        AppEnvironment.Production => Production,
        _ => throw new ArgumentOutOfRangeException(nameof(env), env, "Ambiente sconosciuto."),
    };
}
