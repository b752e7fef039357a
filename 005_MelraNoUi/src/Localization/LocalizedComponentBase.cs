using Microsoft.AspNetCore.Components;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Localization;

/// <summary>
/// Re-renders a component when the UI language changes. Markup reads
/// <c>@L["key"]</c> or <c>@L.Tip(key)</c> directly - do not cache translated strings in fields or
/// parameter initializers, because state-based re-rendering does not re-run initialization.
/// </summary>
public abstract class LocalizedComponentBase : ComponentBase, IDisposable
{
    [Inject] protected ILocalizer L { get; set; } = null!;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        L.Changed += OnLanguageChanged;
    }

    /// <summary>
    /// Changed may fire off the renderer's context, so InvokeAsync marshals the re-render onto it.
    /// </summary>
    private void OnLanguageChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops the localizer from holding and re-rendering a disposed component.
    /// Overrides must call base.
    /// </summary>
    public virtual void Dispose() => L.Changed -= OnLanguageChanged;
}
