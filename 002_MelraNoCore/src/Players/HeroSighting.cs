namespace MelraNo.Core.Players;

/// <summary>Un nick visto come eroe su una piattaforma, con quante mani.</summary>
public sealed record HeroSighting(string PlatformCode, string Nickname, int Hands);
