using System.Runtime.InteropServices;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Support;
using MelraNo.Core.Configuration;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Services;

/// <summary>
/// The contact form's backend: categories, diagnostics, the optional log extract and a prefill left
/// by a banner for the next visit of the contact page; sends through <see cref="ISupportClient"/>.
/// </summary>
public sealed class SupportService(ISupportClient client, AuthService auth, ISupportLogProvider logs, AppEnvironment env, ILocalizer localizer)
{
    /// <summary>The first category is the form's default.</summary>
    public static readonly IReadOnlyList<string> Categories = ["bug", "crash", "account", "billing", "suggestion", "other"];

    /// <summary>Prefilled subject and message, with a hand-history excerpt to attach.</summary>
    public sealed record ContactPrefill(string Subject, string Message, string? Attachment = null);

    private ContactPrefill? _prefill;

    /// <summary>Only bug and crash reports may attach the activity log.</summary>
    public static bool HasLog(string category) => category is "bug" or "crash";

    public SupportDiagnostics Diagnostics() => new(AppInfo.Version, env.ToString(), RuntimeInformation.OSDescription);

    public string? PreviewLog(string category)
    {
        if (!HasLog(category)) return null;
        var text = logs.ForCategory(category);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    public void SetPrefill(ContactPrefill prefill) => _prefill = prefill;

    /// <summary>The prefill is handed out once.</summary>
    public ContactPrefill? TakePrefill()
    {
        var p = _prefill;
        _prefill = null;
        return p;
    }

    /// <summary>The excerpt (or, without one, the category's log) goes only when the box is checked.</summary>
    public async Task<SupportSendResult> SendAsync(string subject, string message, string category, bool attachLog, string? excerpt,
        CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return new SupportSendResult.Failure("unauthorized", "Sessione non valida.");
        var d = Diagnostics();
        var draft = new SupportDraft(subject, message, category, d.Version, d.Environment, d.Os,
            UiLanguages.Code(localizer.Current), attachLog ? excerpt ?? PreviewLog(category) : null);
        return await client.SendAsync(draft, token, ct);
    }
}
