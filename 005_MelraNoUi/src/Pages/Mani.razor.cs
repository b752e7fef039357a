using Microsoft.AspNetCore.Components;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Core.Sync;
using MelraNo.Data;

namespace MelraNo.Ui.Pages;

[Route("/mani")]
public partial class Mani
{
    // Pagination du détail (liste des mains d'une case de la grille).
    private const int DetailPageSize = 12;

    // Fenêtre temporelle du filtre date. Aujourd'hui = minuit → maintenant.
    private const int TodayWindow = -1;

    [Inject] private ILocalizer L { get; set; } = default!;
    [Inject] private HandsRepository Hands { get; set; } = default!;

    // Base non filtrée (chargée une fois) ; `filtered` = sous-ensemble
    // actif, source unique de `comboMap` ET des détails d'une case
    // (`CellHands()` filtre `filtered` par la case sélectionnée) — la grille
    // et les chiffres affichés sont donc toujours la même vue filtrée.
    private List<HeroHandRow> all = new();
    private List<HeroHandRow> filtered = new();
    private IReadOnlyList<string> grid = HandCombo.Grid();
    private IReadOnlyDictionary<string, ComboCell> comboMap = new Dictionary<string, ComboCell>();

    // Filtres (options alimentées depuis les valeurs effectivement présentes
    // dans la base, pas une liste codée en dur). Vide = pas de filtre.
    private string[] positions = Array.Empty<string>();
    private string[] nls = Array.Empty<string>();
    private int dateWindow;

    // Case de la grille actuellement sélectionnée (null = aucune sélection).
    private string? selected;
    private int detailPage = 0;

    private string positionFilter = "";
    private string nlFilter = "";

    protected override void OnInitialized()
    {
        all = Hands.ListHeroHands().ToList();
        // Valeurs du filtre ordonnées selon la convention métier, pas
        // alphabétiquement. Position : [`PositionName.All`] ; Niveau
        // de jeu : [`ContextHash.NlLadder`].
        var posOrder = PositionName.All.ToList();
        positions = all.Select(h => h.Position).Distinct()
            .OrderBy(p => { var i = posOrder.IndexOf(p); return i < 0 ? int.MaxValue : i; }).ToArray();
        var ladder = ContextHash.NlLadder.ToList();
        nls = all.Select(h => h.Nl).Distinct()
            .OrderBy(n => { var i = ladder.IndexOf(n); return i < 0 ? int.MaxValue : i; }).ToArray();
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        IEnumerable<HeroHandRow> q = all;
        if (!string.IsNullOrEmpty(positionFilter))
            q = q.Where(h => h.Position == positionFilter);
        if (!string.IsNullOrEmpty(nlFilter))
            q = q.Where(h => h.Nl == nlFilter);
        // -1 matches the value of the "today" option. 0 (all dates) takes neither branch and keeps
        // every hand.
        if (dateWindow == TodayWindow)
        {
            var today = DateTime.Today;
            q = q.Where(h => h.Date.Date == today);
        }
        else if (dateWindow > 0)
        {
            // Fenêtre glissante calculée en .NET.
            var cutoff = DateTime.Now.AddDays(-dateWindow);
            // This is a sliding window from the current time. With 7 at 15:00, hands from 15:00
            // seven days ago onward are kept, not whole calendar days.
            q = q.Where(h => h.Date >= cutoff);
        }
        filtered = q.ToList();
        comboMap = HandCombo.Aggregate(filtered.Select(h => (h.Combo, h.Net)));
        // A filter change can shrink the selected cell's list, so the detail goes back to page one
        // instead of staying past its last page.
        detailPage = 0;
    }

    // Les trois filtres sont des <select> liés : chaque changement
    // réapplique les filtres.
    private string PositionFilter
    {
        get => positionFilter;
        set { positionFilter = value; ApplyFilters(); }
    }
    private string NlFilter
    {
        get => nlFilter;
        set { nlFilter = value; ApplyFilters(); }
    }
    private int DateWindow
    {
        get => dateWindow;
        set { dateWindow = value; ApplyFilters(); }
    }
    private void ResetFilters()
    {
        // The fields are set directly rather than through the properties, so ApplyFilters runs
        // once instead of four times.
        positionFilter = "";
        nlFilter = "";
        dateWindow = 0;
        ApplyFilters();
    }

    private void Select(string combo)
    {
        selected = combo;
        // A newly picked cell starts its list on the first page.
        detailPage = 0;
    }

    // Tri plus récent d'abord. filtered (pas all) : respecte le filtre
    // actif, et reste cohérent avec le compteur de la case et comboMap,
    // même source.
    private List<HeroHandRow> CellHands() => filtered
        .Where(h => h.Combo == selected)  // le guard du template garantit selected != null
        .OrderByDescending(h => h.Date)
        .ToList();

    /// <summary>
    /// Ceiling division with a floor of one page: 25 hands give (25 + 11) / 12 = 3 pages, and an
    /// empty cell still counts as 1 page.
    /// </summary>
    private int DetailPages => Math.Max(1, (CellHands().Count + DetailPageSize - 1) / DetailPageSize);

    // Libellé métier du type de main. Étiquettes fixes mono-locale.
    internal static string HandTypeLabel(HeroHandType? t) => t switch
    {
        HeroHandType.Value => "Value",
        HeroHandType.Bluff => "Bluff",
        HeroHandType.SemiBluff => "Semi-bluff",
        HeroHandType.FoldPre => "Fold pre",
        HeroHandType.CallDown => "Call-down",
        HeroHandType.Cooler => "Cooler",
        _ => "—",
    };

    private static string PnlClass(Money pnl) =>
        pnl.Sign > 0 ? "pos" : pnl.Sign < 0 ? "neg" : "neutral";
}
