namespace MelraNo.Core.Hands;

/// <summary>Una casella della griglia 13×13: quante mani vi cadono.</summary>
public readonly record struct ComboCell(int Count);
