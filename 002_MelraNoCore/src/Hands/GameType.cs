namespace MelraNo.Core.Hands;

/// <summary>La modalità del tavolo.</summary>
public enum GameType
{
    Cash
}
