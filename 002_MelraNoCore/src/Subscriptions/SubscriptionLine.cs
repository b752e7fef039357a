namespace MelraNo.Core.Subscriptions;

/// <summary>Le due linee di abbonamento: il tracker (App) e l'analisi IA (Ai).</summary>
public enum SubscriptionLine
{
    App, Ai
}
