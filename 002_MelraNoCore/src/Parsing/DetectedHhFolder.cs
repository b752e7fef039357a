namespace MelraNo.Core.Parsing;

/// <summary>Una cartella di hand history trovata sul computer, e se contiene già mani.</summary>
public sealed record DetectedHhFolder(string PlatformCode, string Path, bool ContainsHands);
