namespace MelraNo.Core.Sync;

/// <summary>La nota di un giocatore come viaggia col cloud; una nota <c>null</c> è una cancellazione.</summary>
public sealed record CloudNote(string PlatformCode, string NicknameNorm, string NicknameRaw, string? Note, string? NoteUpdatedAt);
