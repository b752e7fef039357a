using MelraNo.Core.Installer;

namespace MelraNo.Core.Updates;

/// <summary>Codici brevi mostrati all'utente (e da citare al supporto) quando un aggiornamento è rifiutato.</summary>
public static class UpdateDiagnosticCodes
{
    public static string For(UpdatePinVerdict verdict) => verdict switch
    {
        UpdatePinVerdict.Mismatch => "UPD-PIN-MISMATCH",
        UpdatePinVerdict.Unpinned => "UPD-PIN-MISSING",
        _ => "UPD-PIN-OK",
    };
}
