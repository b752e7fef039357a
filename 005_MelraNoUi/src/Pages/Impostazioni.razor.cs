/*
 * Builds the settings page by hand in BuildRenderTree as a stack of cards: theme, language,
 * tutorial replay, hand-history folders, data and reset, two consent toggles, privacy export and
 * version. OnInitialized reads the theme, the folder list and the hand and opponent counts once,
 * and the event handlers then change private fields that the next render reads. Folder edits go
 * into a local list of mutable drafts with a dirty flag, and nothing reaches Config until
 * SaveFolders writes the non-blank rows and reloads them. Hand reset is a two-step flow: the
 * delete button only sets pendingReset, which shows a modal whose confirm button runs
 * ConfirmReset.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Privacy;
using MelraNo.Core.Ai;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Localization;
using MelraNo.Core.Parsing;
using MelraNo.Data;
using MelraNo.Ui.Components;
using MelraNo.Ui.Services;

namespace MelraNo.Ui.Pages;

/// <summary>
/// Scheda "Impostazioni" — preferenze (tema), gestione delle cartelle con le
/// mani (in lista, una per piattaforma: PokerStars, GGPoker, ...), percorso
/// del database e reset.
/// </summary>
[Route("/impostazioni")]
public class Impostazioni : ComponentBase
{
    [Inject] private IFileSaveService FileSaver { get; set; } = null!;
    [Inject] private IDataExportClient ExportClient { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private ITelemetryConsentService TelemetryConsentSvc { get; set; } = null!;
    [Inject] private PlayersRepository Players { get; set; } = null!;
    [Inject] private HandsRepository Hands { get; set; } = null!;
    [Inject] private AccountNicknameService Nicknames { get; set; } = null!;
    [Inject] private ILiveSystemsHost LiveHost { get; set; } = null!;
    [Inject] private IActivityLog Log { get; set; } = null!;
    [Inject] private HandParserRegistry Registry { get; set; } = null!;
    [Inject] private IReadOnlyList<PlatformOption> Platforms { get; set; } = null!;
    [Inject] private DeviceInfo Device { get; set; } = null!;
    [Inject] private IFolderPickerService FolderPicker { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILanguageService Lang { get; set; } = null!;
    [Inject] private ILocalizer L { get; set; } = null!;
    [Inject] private AppConfig Config { get; set; } = null!;

    /// <summary>
    /// Active theme, one of "light", "dark" or "auto"; OnInitialized replaces this default with the
    /// stored value before the first render.
    /// </summary>
    private string theme = "light";
    /// <summary>
    /// True while ExportData is awaiting; it disables the export button and swaps its label so a
    /// second request can't start.
    /// </summary>
    private bool exporting;
    /// <summary>
    /// Picks the colour of exportMessage: green on a saved file, muted for every other outcome.
    /// </summary>
    private bool exportOk;
    /// <summary>
    /// Result text of the last export attempt; null hides the span, and each new attempt clears it
    /// first.
    /// </summary>
    private string? exportMessage;
    /// <summary>
    /// Once set by ReplayTutorial it stays true for the life of the component, so the "done" note
    /// keeps showing.
    /// </summary>
    private bool tutorialReset;

    /// <summary>
    /// Editable copies of the saved folders; rows can be blank or duplicated here, and only
    /// SaveFolders filters them and writes them to Config.
    /// </summary>
    private List<HhFolderDraft> folderDrafts = new();
    /// <summary>
    /// Shows the unsaved label and enables the save button; the edit handlers set it and only
    /// LoadFolders clears it.
    /// </summary>
    private bool foldersDirty;
    /// <summary>
    /// Outcome of the last detection run; SaveFolders clears it.
    /// </summary>
    private string? detectMessage;

    /// <summary>
    /// Loaded in OnInitialized; handsCount is counted again after a reset, oppCount is not.
    /// </summary>
    private int handsCount, oppCount;
    /// <summary>
    /// pendingReset controls whether the confirmation modal is rendered; resetDone shows the note
    /// after a completed reset.
    /// </summary>
    private bool pendingReset, resetDone;

    // ── Rendering ─────────────────────────────────────────────────

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddContent(1, L["settings.title"]);
        builder.CloseElement();

        RenderAppearanceCard(builder);
        RenderLanguageCard(builder);
        RenderTutorialCard(builder);
        RenderFoldersCard(builder);
        RenderDataCard(builder);
        // Each toggle card uses sequence numbers from its base up to base + 22, so bases 600 and
        // 640 stay apart and below the privacy card's 700.
        RenderToggleCard(builder, 600, "settings.diag", TelemetryOn, SetTelemetry);
        RenderToggleCard(builder, 640, "settings.ai", SharingGranted, SetHandSharing);
        RenderPrivacyCard(builder);
        RenderInfoCard(builder);

        // The modal is emitted last, after all the cards, only while a reset is waiting for
        // confirmation.
        if (pendingReset)
            RenderResetModal(builder);
    }

    /// <summary>
    /// Leaves the card div open for the caller to fill and close, and uses seq to seq + 3, so the
    /// next frame a caller adds starts at seq + 4.
    /// </summary>
    private static void OpenCard(RenderTreeBuilder b, int seq, string? id = null)
    {
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "card");
        b.AddAttribute(seq + 2, "style", "margin-bottom:14px");
        if (id is not null)
            b.AddAttribute(seq + 3, "id", id);
    }

    /// <summary>
    /// Uses seq and seq + 1; the caller's next frame starts at seq + 2.
    /// </summary>
    private static void AddTitle(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenElement(seq, "h2");
        b.AddContent(seq + 1, text);
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq to seq + 3, so callers leave four numbers free after it.
    /// </summary>
    private static void AddHint(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenElement(seq, "p");
        b.AddAttribute(seq + 1, "class", "muted");
        b.AddAttribute(seq + 2, "style", "max-width:640px;margin:0 0 10px");
        b.AddContent(seq + 3, text);
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq to seq + 2.
    /// </summary>
    private static void AddMutedSpan(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenElement(seq, "span");
        b.AddAttribute(seq + 1, "class", "muted");
        b.AddContent(seq + 2, text);
        b.CloseElement();
    }

    private void RenderAppearanceCard(RenderTreeBuilder b)
    {
        OpenCard(b, 10, "tut-settings-appearance");
        AddTitle(b, 14, L["settings.appearance.title"]);

        b.OpenElement(16, "div");
        b.AddAttribute(17, "style", "display:flex;align-items:center;gap:10px");
        AddMutedSpan(b, 18, L["settings.appearance.theme"]);

        // The loop reuses sequence numbers 21 to 24 for every button, which Blazor accepts for
        // repeated content from one source position.
        foreach (var option in new[] { "light", "dark", "auto" })
        {
            // The lambda captures this local, so each button applies its own option.
            var value = option;
            b.OpenElement(21, "button");
            // Only the button whose value matches the current theme gets the tab-on class.
            b.AddAttribute(22, "class", "btn " + (theme == value ? "tab-on" : ""));
            // SetTheme returns a Task; the callback awaits it and the page renders again
            // afterwards with the new highlight.
            b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTheme(value)));
            b.AddContent(24, L["settings.appearance." + value]);
            b.CloseElement();
        }

        b.OpenElement(25, "span");
        b.AddAttribute(26, "class", "muted");
        b.AddAttribute(27, "style", "font-size:12px");
        b.AddContent(28, L["settings.appearance.auto_range"]);
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderLanguageCard(RenderTreeBuilder b)
    {
        OpenCard(b, 40, "tut-settings-language");
        AddTitle(b, 44, L["settings.language.title"]);
        AddHint(b, 46, L["settings.language.hint"]);

        b.OpenElement(50, "div");
        b.AddAttribute(51, "style", "display:flex;align-items:center;gap:10px;flex-wrap:wrap");
        // Languages the UI can't use yet are still listed, but their buttons are rendered disabled
        // with an explanatory tooltip.
        foreach (var lang in Lang.Available)
        {
            var available = UiLanguages.IsAvailable(lang);
            b.OpenElement(52, "button");
            b.AddAttribute(53, "class", "lang-btn " + (Lang.Current == lang ? "active" : ""));
            b.AddAttribute(54, "disabled", !available);
            // A null value makes Blazor leave the title attribute out, so enabled buttons get no
            // tooltip.
            b.AddAttribute(55, "title", available ? null : L["settings.language.unavailable"]);
            // No local field changes here; the highlighted button comes from Lang.Current on the
            // next render.
            b.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Lang.Set(lang); }));

            b.OpenElement(57, "span");
            b.AddAttribute(58, "class", "lang-flag");
            b.OpenComponent<LanguageFlag>(59);
            b.AddComponentParameter(60, "Language", lang);
            b.CloseComponent();
            b.CloseElement();

            b.OpenElement(61, "span");
            b.AddAttribute(62, "class", "lang-name");
            // The display name key is built from the language code, so every code needs a
            // "language.name.<code>" entry.
            b.AddContent(63, L["language.name." + UiLanguages.Code(lang)]);
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderTutorialCard(RenderTreeBuilder b)
    {
        OpenCard(b, 80);
        AddTitle(b, 84, L["settings.tutorial.title"]);
        AddHint(b, 86, L["settings.tutorial.body"]);

        b.OpenElement(90, "div");
        b.AddAttribute(91, "style", "display:flex;align-items:center;gap:14px;flex-wrap:wrap");
        b.OpenElement(92, "button");
        b.AddAttribute(93, "class", "btn");
        b.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReplayTutorial));
        b.AddContent(95, L["settings.tutorial.replay"]);
        b.CloseElement();
        // The confirmation appears next to the button only after a replay in this visit.
        if (tutorialReset)
            AddMutedSpan(b, 96, L["settings.tutorial.done"]);
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderFoldersCard(RenderTreeBuilder b)
    {
        OpenCard(b, 110, "tut-settings-folders");

        b.OpenElement(114, "div");
        b.AddAttribute(115, "style", "display:flex;justify-content:space-between;align-items:center;margin-bottom:10px");
        b.OpenElement(116, "h2");
        b.AddAttribute(117, "style", "margin:0");
        b.AddContent(118, L["settings.hh.title"]);
        b.CloseElement();
        // The amber note shows as long as any draft differs from what was last loaded or saved.
        if (foldersDirty)
        {
            b.OpenElement(119, "span");
            b.AddAttribute(120, "class", "muted");
            b.AddAttribute(121, "style", "color:var(--amber)");
            b.AddContent(122, L["settings.hh.unsaved"]);
            b.CloseElement();
        }
        b.CloseElement();

        // The column header row appears only when at least one folder row exists.
        if (folderDrafts.Count > 0)
        {
            b.OpenElement(123, "div");
            b.AddAttribute(124, "class", "hhf-head");
            b.OpenElement(125, "span");
            b.AddContent(126, L["settings.hh.platform"]);
            b.CloseElement();
            b.OpenElement(127, "span");
            b.AddContent(128, L["settings.hh.folder"]);
            b.CloseElement();
            // The empty span fills the third column, above the per-row icon buttons.
            b.AddMarkupContent(129, "<span></span>");
            b.CloseElement();
        }

        // Rows use sequence numbers 130 to 161, which fit between the header's 129 and the button
        // bar's 170.
        foreach (var d in folderDrafts)
            RenderFolderRow(b, d);

        b.OpenElement(170, "div");
        b.AddAttribute(171, "style", "display:flex;gap:8px;align-items:center;margin-top:10px;flex-wrap:wrap");

        b.OpenElement(172, "button");
        b.AddAttribute(173, "class", "btn");
        b.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFolderRow));
        b.AddContent(175, L["settings.hh.add"]);
        b.CloseElement();

        b.OpenElement(176, "button");
        b.AddAttribute(177, "class", "btn");
        b.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectFolders));
        b.AddContent(179, L["settings.hh.detect"]);
        b.CloseElement();

        if (detectMessage != null)
            AddMutedSpan(b, 180, detectMessage);

        b.OpenElement(183, "button");
        b.AddAttribute(184, "class", "btn " + (foldersDirty ? "primary" : ""));
        b.AddAttribute(185, "style", "margin-left:auto");
        // Saving is possible only after an edit, an added or removed row, a detection that added
        // paths or a browse selection.
        b.AddAttribute(186, "disabled", !foldersDirty);
        b.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveFolders));
        b.AddContent(188, L["settings.hh.save"]);
        b.CloseElement();

        b.CloseElement();

        b.CloseElement();
    }

    private void RenderFolderRow(RenderTreeBuilder b, HhFolderDraft d)
    {
        b.OpenElement(130, "div");
        b.AddAttribute(131, "class", "hhf-row");

        b.OpenElement(132, "select");
        b.AddAttribute(133, "class", "input");
        // The value is read from the draft on each render, so the select always shows the draft's
        // current platform.
        b.AddAttribute(134, "value", d.PlatformCode);
        // The binder writes the chosen option straight into this draft object and marks the list
        // dirty; no copy of the row is made.
        b.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this,
            (string? value) => { d.PlatformCode = value!; MarkDirty(); }, d.PlatformCode));
        // Tells the renderer that this change event updates the value attribute, keeping its
        // stored value in step with the browser.
        b.SetUpdatesAttributeName("value");
        // Options come from the injected platform list, in its order.
        foreach (var p in Platforms)
        {
            b.OpenElement(136, "option");
            b.AddAttribute(137, "value", p.Code);
            b.AddContent(138, p.Label);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(140, "input");
        b.AddAttribute(141, "class", "input");
        b.AddAttribute(142, "placeholder", L["settings.hh.path_placeholder"]);
        b.AddAttribute(143, "value", d.Path);
        // Bound to oninput, so every keystroke updates the draft path and marks the list dirty.
        b.AddAttribute(144, "oninput", EventCallback.Factory.CreateBinder(this,
            (string? value) => { d.Path = value!; MarkDirty(); }, d.Path));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.OpenElement(150, "div");
        b.AddAttribute(151, "style", "display:flex;gap:4px;align-items:center");

        b.OpenElement(152, "button");
        b.AddAttribute(153, "class", "iconbtn");
        b.AddAttribute(154, "title", L["settings.hh.browse"]);
        // Opens the folder picker for this particular row; the chosen path replaces only this
        // draft's path.
        b.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { BrowseFolder(d); }));
        b.AddMarkupContent(156, "<svg viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"><path d=\"M2 4h4l1.5 2H14v7H2z\"></path></svg>");
        b.CloseElement();

        b.OpenElement(157, "button");
        b.AddAttribute(158, "class", "iconbtn");
        b.AddAttribute(159, "title", L["settings.hh.delete"]);
        // Removes this exact draft object from the list.
        b.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { RemoveFolderRow(d); }));
        b.AddMarkupContent(161, "<svg viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"><path d=\"M3 4h10M6 4V2.5h4V4M5 4l.7 9h4.6L11 4\"></path></svg>");
        b.CloseElement();

        b.CloseElement();

        b.CloseElement();
    }

    private void RenderDataCard(RenderTreeBuilder b)
    {
        OpenCard(b, 200);
        AddTitle(b, 204, L["settings.data.title"]);

        b.OpenElement(206, "p");
        b.AddAttribute(207, "class", "muted");
        b.AddAttribute(208, "style", "font-family:var(--mono);margin:0 0 14px");
        // The localized template takes the hand count as {0} and the opponent count as {1}.
        b.AddContent(209, string.Format(L["settings.data.counts"], handsCount, oppCount));
        b.CloseElement();

        b.OpenElement(210, "div");
        b.AddAttribute(211, "class", "bk-field");
        // The device_id label is fixed markup and is not translated.
        b.AddMarkupContent(212, "<label>device_id</label>\r\n        ");
        b.OpenElement(213, "span");
        b.AddAttribute(214, "style", "font-family:var(--mono)");
        b.AddContent(215, Device.DeviceId);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(216, "div");
        b.AddAttribute(217, "class", "bk-field");
        b.OpenElement(218, "label");
        b.AddContent(219, L["settings.data.path_label"]);
        b.CloseElement();
        b.AddMarkupContent(220, "\r\n        ");
        b.OpenElement(221, "span");
        b.AddAttribute(222, "style", "font-family:var(--mono);word-break:break-all");
        b.AddContent(223, Device.DatabasePath);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(230, "div");
        b.AddAttribute(231, "style", "border-top:1px solid var(--border);margin-top:6px;padding-top:14px");

        b.OpenElement(232, "div");
        b.AddAttribute(233, "style", "font-weight:600;margin-bottom:4px");
        b.AddContent(234, L["settings.reset.title"]);
        b.CloseElement();

        b.OpenElement(235, "p");
        b.AddAttribute(236, "class", "muted");
        b.AddAttribute(237, "style", "max-width:640px;margin:0 0 10px");
        // Cast to MarkupString so markup inside the translated text is rendered as HTML instead of
        // being escaped.
        b.AddContent(238, (MarkupString)L["settings.reset.body"]);
        b.CloseElement();

        b.OpenElement(240, "div");
        b.AddAttribute(241, "style", "display:flex;align-items:center;gap:14px;flex-wrap:wrap");
        if (resetDone)
            AddMutedSpan(b, 242, L["settings.reset.done"]);
        b.OpenElement(245, "button");
        b.AddAttribute(246, "class", "btn-danger");
        b.AddAttribute(247, "style", "margin-left:auto");
        // This button deletes nothing; it only opens the confirmation modal.
        b.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pendingReset = true; }));
        b.AddContent(249, L["settings.reset.delete"]);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Scheda con titolo, descrizione e la coppia di pulsanti acceso/spento
    /// (diagnostica e condivisione delle mani con l'IA).
    /// </summary>
    private void RenderToggleCard(RenderTreeBuilder b, int seq, string keyPrefix, bool on, Action<bool> set)
    {
        // keyPrefix selects the localized title, body and label keys, for example
        // "settings.ai.title", "settings.ai.body" and "settings.ai.label".
        OpenCard(b, seq);
        AddTitle(b, seq + 4, L[keyPrefix + ".title"]);
        AddHint(b, seq + 6, L[keyPrefix + ".body"]);

        b.OpenElement(seq + 10, "div");
        b.AddAttribute(seq + 11, "style", "display:flex;align-items:center;gap:10px");
        AddMutedSpan(b, seq + 12, L[keyPrefix + ".label"]);

        b.OpenElement(seq + 15, "button");
        // The "on" button gets the primary style when on is true and the "off" button gets
        // selected otherwise, so one of the two is always marked.
        b.AddAttribute(seq + 16, "class", "btn " + (on ? "primary" : ""));
        // set is SetTelemetry or SetHandSharing; on is read again from their properties at the
        // next render, so no field is kept here.
        b.AddAttribute(seq + 17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { set(true); }));
        b.AddContent(seq + 18, L["settings.common.on"]);
        b.CloseElement();

        b.OpenElement(seq + 19, "button");
        b.AddAttribute(seq + 20, "class", "btn " + (on ? "" : "selected"));
        b.AddAttribute(seq + 21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { set(false); }));
        b.AddContent(seq + 22, L["settings.common.off"]);
        b.CloseElement();

        b.CloseElement();

        b.CloseElement();
    }

    private void RenderPrivacyCard(RenderTreeBuilder b)
    {
        OpenCard(b, 700);
        AddTitle(b, 704, L["settings.privacy.title"]);
        AddHint(b, 706, L["settings.privacy.body"]);

        b.OpenElement(710, "a");
        // The policy link follows the current UI language.
        b.AddAttribute(711, "href", LegalTexts.PrivacyUrl(L.Current));
        b.AddContent(712, L["settings.privacy.policy_link"]);
        b.CloseElement();

        b.OpenElement(713, "p");
        b.AddAttribute(714, "class", "muted");
        b.AddAttribute(715, "style", "max-width:640px;margin:16px 0 8px");
        b.AddContent(716, L["settings.privacy.export_hint"]);
        b.CloseElement();

        b.OpenElement(720, "div");
        b.AddAttribute(721, "style", "display:flex;align-items:center;gap:10px;flex-wrap:wrap");
        b.OpenElement(722, "button");
        b.AddAttribute(723, "class", "btn");
        // Disabled while an export is running, which keeps two requests from overlapping.
        b.AddAttribute(724, "disabled", exporting);
        b.AddAttribute(725, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportData));
        b.AddContent(726, exporting ? L["settings.privacy.export_busy"] : L["settings.privacy.export"]);
        b.CloseElement();
        if (exportMessage != null)
        {
            b.OpenElement(727, "span");
            b.AddAttribute(728, "class", "muted");
            // Success text is shown in green, failures and cancellations in the secondary text
            // colour.
            b.AddAttribute(729, "style", "color:" + (exportOk ? "var(--green)" : "var(--text2)"));
            b.AddContent(730, exportMessage);
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderInfoCard(RenderTreeBuilder b)
    {
        b.OpenElement(750, "div");
        b.AddAttribute(751, "class", "card");
        AddTitle(b, 752, L["settings.info.title"]);
        b.OpenElement(754, "p");
        b.AddAttribute(755, "class", "muted");
        b.AddAttribute(756, "style", "margin:0");
        // The version string is inserted as {0} of the localized template.
        b.AddContent(757, string.Format(L["settings.info.version"], AppInfo.Version));
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderResetModal(RenderTreeBuilder b)
    {
        b.OpenElement(800, "div");
        b.AddAttribute(801, "class", "modal-backdrop");
        b.OpenElement(802, "div");
        b.AddAttribute(803, "class", "modal-card");

        b.OpenElement(804, "h3");
        b.AddAttribute(805, "class", "modal-title");
        b.AddContent(806, L["settings.reset.modal_title"]);
        b.CloseElement();

        b.OpenElement(807, "p");
        b.AddAttribute(808, "class", "modal-body");
        // The hand count goes into {0}, and the result is rendered as markup so the translation
        // can hold formatting.
        b.AddContent(809, (MarkupString)string.Format(L["settings.reset.modal_body"], handsCount));
        b.CloseElement();

        b.OpenElement(810, "div");
        b.AddAttribute(811, "class", "modal-actions");
        b.OpenElement(812, "button");
        b.AddAttribute(813, "class", "btn");
        // Cancelling only hides the modal; no data is touched.
        b.AddAttribute(814, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pendingReset = false; }));
        b.AddContent(815, L["settings.reset.cancel"]);
        b.CloseElement();
        b.AddMarkupContent(816, "\r\n                ");
        b.OpenElement(817, "button");
        b.AddAttribute(818, "class", "btn-danger");
        // Only this button deletes the hands.
        b.AddAttribute(819, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmReset));
        b.AddContent(820, L["settings.reset.confirm"]);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Obtains an access token, asks the export client for the user's data and turns each of the
    /// three result kinds into a message; only a successful response leads to a file save dialog.
    /// </summary>
    private async Task ExportData()
    {
        // Both fields are set before the first await, so the render Blazor does when the handler
        // yields already shows the busy label and no old message.
        exporting = true;
        exportMessage = null;
        try
        {
            // L'esportazione richiede un accesso valido all'account.
            var token = await Auth.GetValidAccessTokenAsync();
            // Without a valid token the export is not attempted; the finally block still clears
            // the busy flag.
            if (token is null)
            {
                exportOk = false;
                exportMessage = string.Format(L["settings.privacy.export_failed"],
                    L["login.access_required"]);
                return;
            }

            var result = await ExportClient.ExportAsync(token);
            // A result of any type other than the three cases below leaves exportMessage null and
            // exportOk unchanged.
            switch (result)
            {
                case DataExportResult.Ok ok:
                    // Il nome del file porta solo la data dell'esportazione.
                    var fileName = "poker-improve-dati-"
                        + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                        + ".json";
                    // A null result is treated as the user cancelling the save, which is reported
                    // as a neutral message rather than as a success.
                    var saved = FileSaver.SaveText(fileName, ok.Json);
                    exportOk = saved is not null;
                    exportMessage = saved is not null
                        ? string.Format(L["settings.privacy.export_done"], saved)
                        : L["settings.privacy.export_cancelled"];
                    break;

                case DataExportResult.TooSoon too:
                    exportOk = false;
                    // DateTimeOffset.MinValue stands for "no retry time known" and gets the
                    // generic text; otherwise the time is shown in local time with the current
                    // culture's short date-time pattern.
                    exportMessage = too.RetryAfter == DateTimeOffset.MinValue
                        ? L["settings.privacy.export_too_soon_generic"]
                        : string.Format(L["settings.privacy.export_too_soon"],
                            too.RetryAfter.ToLocalTime()
                                .ToString("g", System.Globalization.CultureInfo.CurrentCulture));
                    break;

                case DataExportResult.Failure fail:
                    exportOk = false;
                    exportMessage = string.Format(L["settings.privacy.export_failed"], fail.Message);
                    // Only the failure code is written to the activity log; the message goes to
                    // the user.
                    Log.Warn("Export dati non riuscito [" + fail.Code + "]");
                    break;
            }
        }
        finally
        {
            // Runs on every path, including the early return and any exception from the awaited
            // calls, so the button never stays disabled.
            exporting = false;
        }
    }

    // ── Privacy: crash/diagnostica ────────────────────────────────

    /// <summary>
    /// Vero solo se l'utente ha <b>scelto esplicitamente</b> "Si": in ogni altro caso
    /// l'invio resta spento (default conservativo, meno dati).
    /// </summary>
    private bool TelemetryOn => TelemetryConsentSvc.State == TelemetryConsent.Granted;

    /// <summary>Applica la scelta dell'utente tramite il servizio del consenso.</summary>
    private void SetTelemetry(bool on)
    {
        // Only an explicit "on" grants consent; "off" records a denial rather than leaving the
        // state unset.
        if (on)
            TelemetryConsentSvc.Grant();
        else
            TelemetryConsentSvc.Deny();
    }

    /// <summary>Vero se l'utente ha consentito l'invio delle proprie mani all'IA.</summary>
    private bool SharingGranted => Config.GetHandSharingConsent() == HandSharingConsent.Granted;

    /// <summary>
    /// Registra la scelta "Si"/"No" sull'invio delle mani all'IA.
    /// </summary>
    private void SetHandSharing(bool on) =>
        Config.SetHandSharingConsent(on ? HandSharingConsent.Granted : HandSharingConsent.Denied);

    private void ReplayTutorial()
    {
        // Clears the tutorial progress kept in Config; this page does not restart any tutorial
        // itself.
        Config.ResetTutorials();
        tutorialReset = true;
    }

    protected override void OnInitialized()
    {
        // Runs once, before the first render, and reads everything synchronously, so the first
        // render already shows real values.
        theme = Config.GetTheme();
        LoadFolders();
        handsCount = Hands.CountHands();
        oppCount = Players.CountOpponents();
    }

    private void ConfirmReset()
    {
        // The modal is closed before the deletion, so it is gone when the page renders again after
        // the reset.
        pendingReset = false;
        Hands.ResetHands();
        // The count is read again from the repository instead of being set to zero, so it shows
        // whatever remains after ResetHands.
        handsCount = Hands.CountHands();
        resetDone = true;
    }

    // ── Cartelle HH ───────────────────────────────────────────────

    private void LoadFolders()
    {
        // Each stored folder becomes a new draft, so edits to a draft never change the stored list
        // until it is saved.
        folderDrafts = Config.GetHhFolders()
            .Select(f => new HhFolderDraft { PlatformCode = f.PlatformCode, Path = f.Path })
            .ToList();
        // The drafts now match Config, so nothing is unsaved.
        foldersDirty = false;
    }

    private void MarkDirty() => foldersDirty = true;

    private void AddFolderRow()
    {
        // A new row defaults to the first platform, or to an empty code if the list is empty; its
        // blank path means SaveFolders drops it unless a path is filled in.
        folderDrafts.Add(new HhFolderDraft
        {
            PlatformCode = Platforms.FirstOrDefault()?.Code ?? "",
            Path = ""
        });
        foldersDirty = true;
    }

    private void RemoveFolderRow(HhFolderDraft d)
    {
        // Removing a row that was never saved still marks the list dirty.
        folderDrafts.Remove(d);
        foldersDirty = true;
    }

    /// <summary>
    /// Rileva i percorsi in cui si trovano comunemente le mani delle
    /// piattaforme supportate e li aggiunge in lista, poi registra nel log
    /// ogni percorso e se contiene già mani. Si può ripetere se nel
    /// frattempo viene installato un altro client; percorsi già coperti
    /// dalla lista non vengono duplicati (vedi
    /// <see cref="HhFolderDetector.SelectNotCovered"/>).
    /// </summary>
    private void DetectFolders()
    {
        // Compares the detected paths with the current drafts, including unsaved ones, so running
        // detection twice adds nothing the second time.
        var found = HhFolderDetector.DetectDefault(Registry);
        var newOnes = HhFolderDetector.SelectNotCovered(found, folderDrafts.Select(d => d.Path));

        foreach (var d in newOnes)
            folderDrafts.Add(new HhFolderDraft { PlatformCode = d.PlatformCode, Path = d.Path });
        // The list becomes dirty only when at least one path was actually added.
        if (newOnes.Count > 0)
            foldersDirty = true;

        // Three found and none new gives the "already" text; three found and two new gives
        // detect_added with 2; one new gives the singular text.
        detectMessage = found.Count == 0
            ? L["settings.hh.detect_none"]
            : newOnes.Count == 0
                ? L["settings.hh.detect_already"]
                : newOnes.Count == 1
                    ? L["settings.hh.detect_added_one"]
                    : string.Format(L["settings.hh.detect_added"], newOnes.Count);

        Log.Info($"Rilevamento cartelle hand history: {found.Count} trovate, "
            + $"{newOnes.Count} aggiunte all'elenco");
        // Every detected path is logged, with whether it already holds hands and whether it was
        // added or was already in the list.
        foreach (var d in found)
            Log.Info("  " + d.PlatformCode + " -> " + d.Path
                + (d.ContainsHands ? " (mani presenti)" : " (nessuna mano ancora presente)")
                + (newOnes.Any(a => a.Path == d.Path) ? " [aggiunta]" : " [gia' coperta dall'elenco]"));
    }

    private void BrowseFolder(HhFolderDraft d)
    {
        // A null result means the picker was closed without a choice; the row and the dirty flag
        // stay as they were.
        var picked = FolderPicker.PickFolder();
        if (picked is not null)
        {
            d.Path = picked;
            foldersDirty = true;
        }
    }

    private void SaveFolders()
    {
        // Drafts with an empty or whitespace-only path are dropped and the rest are trimmed, so a
        // path " X " is saved as "X"; platform codes are saved as they are.
        var valid = folderDrafts
            .Where(d => !string.IsNullOrWhiteSpace(d.Path))
            .Select(d => new HhFolder(d.PlatformCode, d.Path.Trim()))
            .ToList();
        Config.SetHhFolders(valid);
        // Reloading makes the drafts match what was stored, with blank rows gone and the dirty
        // flag cleared.
        LoadFolders(); // riflette l'elenco normalizzato (via i vuoti)
        // Clears the detection note, since it described the list before saving.
        detectMessage = null;
        // Ricarica subito le cartelle e falle osservare in tempo reale.
        LiveHost.ReloadHhFolders();
        // Segnala il cambio di cartelle al servizio dei nickname d'account.
        _ = Nicknames.FoldersChangedAsync();
    }

    /// <summary>
    /// Updates the local field and the stored setting before calling the page script, so the choice
    /// is already stored even if the script call fails.
    /// </summary>
    private async Task SetTheme(string t)
    {
        theme = t;
        Config.SetTheme(t);
        await JS.InvokeVoidAsync("melrano.setTheme", t);
    }

    /// <summary>
    /// A mutable row with public fields so the bindings and the browse handler can write to it;
    /// rows are found and removed by object identity.
    /// </summary>
    private sealed class HhFolderDraft
    {
        public string PlatformCode = "";
        public string Path = "";
    }
}
