namespace MelraNo.Cloud.Withdrawal;

/// <summary>Esito dell'invio del recesso.</summary>
public abstract record WithdrawalSubmitResult
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so a
    /// switch over these four cases is complete.
    /// </summary>
    private WithdrawalSubmitResult() { }

    /// <summary>Recesso registrato.</summary>
    public sealed record Ok(DateTime SubmittedAtUtc, bool AlreadySubmitted,
        string Effect, DateTime? PurgeAfterUtc) : WithdrawalSubmitResult;

    /// <summary>La sessione non regge la prova richiesta.</summary>
    public sealed record IdentityProofRequired : WithdrawalSubmitResult;

    /// <summary>Il server non ha accettato: il testo dice perché.</summary>
    public sealed record Refused(string Code, string Reason) : WithdrawalSubmitResult;

    /// <summary>Errore: rete, sessione o dati mancanti.</summary>
    public sealed record Failure(string Code, string Message) : WithdrawalSubmitResult;
}
