namespace MelraNo.Core.Links;

/// <summary>Quali indirizzi l'app apre: https ovunque, http solo verso questo computer (il server locale di sviluppo).</summary>
public static class ExternalLinkPolicy
{
    public static bool Allows(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
}
