using Microsoft.AspNetCore.Components;
using MelraNo.Core.Links;

namespace MelraNo.Ui.Services;

/// <summary>
/// Tutto cio' che apre un indirizzo passa di qui: la navigazione avviene solo se la politica dei collegamenti esterni la consente.
/// </summary>
public static class ExternalLink
{
    public static bool TryOpen(NavigationManager nav, string url)
    {
        // Returns false without navigating, so callers must handle a refused link themselves.
        if (!ExternalLinkPolicy.Allows(url)) return false;
        nav.NavigateTo(url);
        return true;
    }
}
