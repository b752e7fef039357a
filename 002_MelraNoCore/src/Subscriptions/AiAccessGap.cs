namespace MelraNo.Core.Subscriptions;

/// <summary>Perché l'IA è chiusa: nulla, manca la linea IA, o manca l'app.</summary>
public enum AiAccessGap
{
    None, Ai, App
}
