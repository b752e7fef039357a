namespace MelraNo.Core.Ai;

/// <summary>Che cosa ha scritto l'utente nel box dell'IA: una mano incollata, il numero di una mano, o niente di utile.</summary>
public enum AiInputKind
{
    None, HandId, Raw
}
