using System.Collections.Generic;
using System.Linq;

namespace MelraNo.Core.Onboarding;

/// <summary>
/// One guided tour per workspace, each a fixed sequence of steps anchored to that screen's route.
/// </summary>
public static class TutorialTours
{
    /// <summary>Durable id of the first‑run tour (completion / skip memory).</summary>
    public const string FirstRunId = "first-run";

    /// <summary>
    /// The tour whose route equals <paramref name="route"/> exactly (ordinal comparison),
    /// or null when the route is null or no tour matches.
    /// </summary>
    public static TutorialTour? ForRoute(string? route)
    {
        // A null route returns null rather than being compared, so it can never match the Live
        // tour's empty route.
        if (route is null)
            return null;
        // Ordinal comparison means case and culture matter: "Mani" does not match "mani".
        return All.FirstOrDefault(t => string.Equals(t.Route, route, System.StringComparison.Ordinal));
    }

    /// <summary>Every catalog key a tour step references — the coverage tests' source.</summary>
    public static IEnumerable<string> AllTextKeys() =>
        All.SelectMany(t => t.Steps).Select(s => s.TextKey);

    public static readonly TutorialTour Import = new("import", "import",
    [
        new TutorialStep("tut-import-platform", "tutorial.import.platform"),
        new TutorialStep("tut-import-auto", "tutorial.import.auto"),
        new TutorialStep("tut-import-manual", "tutorial.import.manual"),
    ]);

    /// <summary>
    /// The empty route is this tour's anchor, so ForRoute("") returns Live. It sits first in All,
    /// so it wins over any later tour that might also use an empty route.
    /// </summary>
    public static readonly TutorialTour Live = new("live", "",
    [
        new TutorialStep("tut-live-tables", "tutorial.live.tables"),
        new TutorialStep("tut-live-hud", "tutorial.live.hud"),
    ]);

    /// <summary>
    /// Routes are the app's Italian screen paths, while the id stays English. Changing a route
    /// breaks lookup for that screen.
    /// </summary>
    public static readonly TutorialTour Hands = new("hands", "mani",
    [
        new TutorialStep("tut-hands-filters", "tutorial.hands.filters"),
        new TutorialStep("tut-hands-grid", "tutorial.hands.grid"),
    ]);

    public static readonly TutorialTour Opponents = new("opponents", "avversari",
    [
        new TutorialStep("tut-opponents-filters", "tutorial.opponents.filters"),
        new TutorialStep("opp-list", "tutorial.opponents.list"),
    ]);

    public static readonly TutorialTour Analysis = new("analysis", "analisi",
    [
        new TutorialStep("tut-analysis-scope", "tutorial.analysis.scope"),
        new TutorialStep("tut-analysis-filter", "tutorial.analysis.filter"),
        new TutorialStep("tut-analysis-profile", "tutorial.analysis.profile"),
    ]);

    public static readonly TutorialTour Bankroll = new("bankroll", "bankroll",
    [
        new TutorialStep("tut-bankroll-add", "tutorial.bankroll.add"),
        new TutorialStep("tut-bankroll-rooms", "tutorial.bankroll.rooms"),
        new TutorialStep("tut-bankroll-advice", "tutorial.bankroll.advice"),
    ]);

    /// <summary>
    /// The id is "ai", the route is "coaching" and the step anchors use "tut-ia-". Each string must
    /// match its own consumer, so keep them as they are.
    /// </summary>
    public static readonly TutorialTour Ai = new("ai", "coaching",
    [
        new TutorialStep("tut-ia-composer", "tutorial.ai.composer"),
        new TutorialStep("tut-ia-analyze", "tutorial.ai.analyze"),
        new TutorialStep("tut-ia-credits", "tutorial.ai.credits"),
    ]);

    public static readonly TutorialTour Settings = new("settings", "impostazioni",
    [
        new TutorialStep("tut-settings-appearance", "tutorial.settings.appearance"),
        new TutorialStep("tut-settings-language", "tutorial.settings.language"),
        new TutorialStep("tut-settings-folders", "tutorial.settings.folders"),
    ]);

    /// <summary>Registry order — first route match wins.</summary>
    public static IReadOnlyList<TutorialTour> All { get; } =
    [
        Live, Import, Hands, Opponents, Analysis, Bankroll, Ai, Settings,
    ];
}
