namespace MelraNo.Core.Parsing;

/// <summary>Cosa è un file che nessun parser ha letto: niente da segnalare, un file estraneo, o una hand history di una piattaforma nota che non si legge.</summary>
public enum UnclaimedFileKind
{
    None, Foreign, UnclaimedHandHistory
}
