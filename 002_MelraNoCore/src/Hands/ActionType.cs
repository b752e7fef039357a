namespace MelraNo.Core.Hands;

/// <summary>Un'azione nella forma del dominio; <see cref="Post"/> è un buio o un ante messo.</summary>
public enum ActionType
{
    Post, Fold, Check, Call, Bet, Raise, AllIn
}
