namespace MelraNo.Core.Sync;

/// <summary>Una riga di contatori letta dal cloud: giocatore (piattaforma numerica del cloud), metrica e rapporto.</summary>
public sealed record BaselineRow(int PlatformId, string NicknameNorm, string NicknameRaw, string Metric, long Num, long Den);
