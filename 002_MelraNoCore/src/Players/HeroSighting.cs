namespace MelraNo.Core.Players;

/// <summary>Un nick visto come eroe su una sala, con quante mani.</summary>
public sealed record HeroSighting(string PlatformCode, string Nickname, int Hands);
