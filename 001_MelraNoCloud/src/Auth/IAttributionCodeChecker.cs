namespace MelraNo.Cloud.Auth;

/// <summary>Checks an attribution code before it is used on sign-up.</summary>
public interface IAttributionCodeChecker
{
    /// <summary>
    /// Runs before the code is passed to SignUpAsync as attributionCode.
    /// </summary>
    Task<AttributionCheck> CheckAsync(string code, CancellationToken ct = default);
}
