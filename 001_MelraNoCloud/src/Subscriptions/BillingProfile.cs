using System.Linq;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Anagrafica di fatturazione, col codice fiscale mascherato. Completa = profilo presente,
/// Paese nell'area di vendita e codice fiscale presente. Nome/cognome possono mancare;
/// <paramref name="ProfileMissing"/> indica l'assenza del profilo.
/// </summary>
public sealed record BillingProfile(
    string Country,
    string FiscalCodeMasked,
    bool FiscalCodeMissing,
    string? FirstName = null,
    string? LastName = null,
    bool ProfileMissing = false)
{
    /// <summary>Paese preso in carico, profilo presente e codice fiscale completo.</summary>
    public bool Complete =>
        !ProfileMissing
        && Country is not null
        && SalesArea.Contains(Country)
        && !FiscalCodeMissing;
}
