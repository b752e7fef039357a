namespace MelraNo.Ui.Services;

/// <summary>What a support message carries about this installation, shown before sending.</summary>
public sealed record SupportDiagnostics(string Version, string Environment, string Os);
