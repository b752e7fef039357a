namespace MelraNo.Core.Updates;

/// <summary>Il verdetto sulla versione in esecuzione e l'ultima versione nota, se c'è.</summary>
public sealed record ClientVersionDecision(ClientVersionVerdict Verdict, ClientVersion? Latest);
