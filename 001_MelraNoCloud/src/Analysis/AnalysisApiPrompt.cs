namespace MelraNo.Cloud.Analysis;

/// <summary>
/// API-side payload for strategy analysis prompts.
/// </summary>
public sealed record AnalysisApiPrompt(string System, string User, string Combined);
