namespace MelraNo.Ui.Services;

/// <summary>A poker platform offered by the import and settings pages; a disabled one shows as "coming soon".</summary>
public sealed record PlatformOption(string Code, string Label, bool Enabled);
