namespace MelraNo.Core.Players;

/// <summary>Un nick visto come eroe, con quante mani.</summary>
public sealed record HeroSighting(string Nickname, int Hands);
