namespace MelraNo.Data;

// La sorgente HH di una mano giocata (hero_player_id, source_file, raw_compressed)
// letta per id in 1 query PK.
public sealed record HandRawSource(
    string HeroPlayerId,
    string? SourceFile,
    byte[]? RawCompressed);
