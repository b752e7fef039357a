/*
 * Renders each page of the app in bUnit against the server fixture the collection shares, drives
 * it as a user would and asserts on both the markup and the services behind it. ReadyAsync gives a
 * signed-in app with the PokerStars nickname set to Hero; tests that need the nickname question
 * build the app themselves. Live play is driven through files in the app's data directory:
 * table-windows.json lists the open windows, seat-drags.json reports a dragged seat box, and a
 * watched hh folder receives hand histories. Import loads the two hands of the sample for the
 * pages that read stored data.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Bunit;
using MelraNo.App.Host;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Ai;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Overlay;
using MelraNo.Core.Parsing;
using MelraNo.Data;
using MelraNo.Tests.Cloud;
using MelraNo.Ui.Components;
using MelraNo.Ui.Pages;
using MelraNo.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Ui;

/// <summary>One job per page, through the page with the app's own registrations, for a new trial account.</summary>
[Collection(StandInCollection.Name)]
public class PageTests(StandIn server)
{
    private const string Stars = "pokerstars.it";
    /// <summary>
    /// Upper bound for each WaitForAssertion, which retries its assertion until it passes or this
    /// time runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A PokerStars history of two hands at table Alpha II, read from beside the test assembly.
    /// </summary>
    private static string Sample => Path.Combine(AppContext.BaseDirectory, "Parsing", "Samples", "HH20240501 Alpha II.txt");

    private async Task<UiApp> ReadyAsync()
    {
        var app = new UiApp(server);
        await app.ReadyAsync();
        // Without this nickname Sessione first asks whose hands these are, as the first test
        // shows.
        app.Services.GetRequiredService<AppConfig>().SetAccountNickname(Stars, "Hero");
        return app;
    }

    /// <summary>
    /// Imports through the app's own coordinator and fails unless exactly two hands are inserted.
    /// </summary>
    private static void Import(UiApp app) =>
        Assert.Equal(2, app.Services.GetRequiredService<ImportCoordinator>().ImportPaths([Sample]).HandsInserted);

    [Fact]
    public async Task Sessione_asks_the_nickname_of_held_hands_and_then_shows_them()
    {
        // Built without ReadyAsync, so the nickname stays unset and the page has to ask for it.
        await using var app = new UiApp(server);
        await app.ReadyAsync();
        var cut = app.Render<Sessione>();

        await PlayAtTableAsync(app);
        // The click turns the held hands into exactly one pending question, which Choose then
        // answers with Hero.
        await app.ClickAsync((IRenderedComponent<IComponent>)cut, "nickname.ask.cta");
        cut.WaitForAssertion(() => Assert.Single(app.Services.GetRequiredService<AccountNicknameService>().Questions), Wait);
        app.Services.GetRequiredService<AccountNicknameService>().Choose(Stars, "Hero");

        cut.WaitForAssertion(() => ShowsTheTable(app, cut), Wait);
    }

    [Fact]
    public async Task Sessione_shows_a_watched_table_and_its_hud_hidden_while_obscured_and_moved_when_dragged()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Sessione>();
        await PlayAtTableAsync(app);
        cut.WaitForAssertion(() => ShowsTheTable(app, cut), Wait);
        // The exact span the page uses for the hidden-HUD note, built from the localized text.
        var hidden = $"<span class=\"panel-meta\">{app.L["live.hud.hidden"]}</span>";
        Assert.DoesNotContain(hidden, cut.Markup);

        // Each call rewrites the window list, so the note has to follow obscured on and then off
        // again.
        TableWindow(app, obscured: true);
        cut.WaitForAssertion(() => Assert.Contains(hidden, cut.Markup), Wait);
        TableWindow(app, obscured: false);
        cut.WaitForAssertion(() => Assert.DoesNotContain(hidden, cut.Markup), Wait);

        var overlay = app.Services.GetRequiredService<OverlayManager>();
        // Keeps the first two seat boxes from before the drag, so the second one can be compared
        // after it.
        var (dragged, other) = (overlay.Views.Single().Seats[0], overlay.Views.Single().Seats[1]);

        // Reports the first box dragged to point 500,100 of handle 1. The expected box is 220×56
        // centred there: 500−110 = 390 and 100−28 = 72.
        File.WriteAllText(Path.Combine(app.DataDirectory, "seat-drags.json"), $$"""[{"handle":1,"anchor":{{dragged.AnchorIndex}},"x":500,"y":100}]""");

        cut.WaitForAssertion(() => Assert.Contains("390, 72 · 220 × 56", cut.Markup), Wait);
        // Only the dragged box moves.
        Assert.Equal(other.Box, overlay.Views.Single().Seats[1].Box);
        // The drag is kept as a calibration for the room and ring size, as fractions of the
        // 1000×700 window: 500/1000 = 0.5 and 100/700.
        var kept = app.Services.GetRequiredService<SeatCalibrationStore>().Get(Stars, overlay.Views.Single().RingSize);
        Assert.Equal(new SeatAnchor(0.5, 100 / 700.0), kept![dragged.AnchorIndex]);
    }

    [Fact]
    public async Task Sessione_lists_a_client_whose_open_table_brings_no_hands()
    {
        var clock = new Clock();
        await using var app = new UiApp(server);
        // Added after the app's registrations, so a lookup of TimeProvider resolves this clock.
        app.Services.AddSingleton<TimeProvider>(clock);
        await app.ReadyAsync();
        app.Services.GetRequiredService<AppConfig>().SetAccountNickname(Stars, "Hero");
        var cut = app.Render<Sessione>();
        var notSaving = string.Format(app.L["live.not_saving"], app.Services.GetRequiredService<HandParserRegistry>().Label(Stars));
        await PlayAtTableAsync(app);
        cut.WaitForAssertion(() => ShowsTheTable(app, cut), Wait);

        // One minute past the saving grace, Alpha II already has its ten hands, and the warning
        // stays off.
        clock.Ahead = LiveSystemsHost.SavingGrace + TimeSpan.FromMinutes(1);
        cut.Render();
        Assert.DoesNotContain(notSaving, cut.Markup);

        // Beta joins Alpha II, and no hand history names Beta.
        File.WriteAllText(Path.Combine(app.DataDirectory, "table-windows.json"), """
            [{"title":"Alpha II - €0.01/€0.02 EUR No Limit Hold'em","process":"PokerStars.exe","width":1000,"height":700},
             {"title":"Beta - €0.01/€0.02 EUR No Limit Hold'em","process":"PokerStars.exe","width":1000,"height":700}]
            """);
        cut.WaitForAssertion(() => Assert.Contains("HUD · Beta", cut.Markup), Wait);
        // Doubling moves the clock another grace plus a minute past the moment Beta's HUD was
        // seen, and now the warning names the room.
        clock.Ahead *= 2;
        cut.Render();
        Assert.Contains(notSaving, cut.Markup);
    }

    /// <summary>The real clock, put forward by the test.</summary>
    private sealed class Clock : TimeProvider
    {
        public TimeSpan Ahead { get; set; }

        /// <summary>
        /// Each reading is the real time plus Ahead, so time keeps running during the test.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Ahead;
    }

    /// <summary>
    /// Replaces the whole window list with the sample's one table, Alpha II at 1000×700, writing
    /// obscured as a JSON literal.
    /// </summary>
    private static void TableWindow(UiApp app, bool obscured = false) =>
        File.WriteAllText(Path.Combine(app.DataDirectory, "table-windows.json"),
            $$"""[{"title":"Alpha II - €0.01/€0.02 EUR No Limit Hold'em","process":"PokerStars.exe","width":1000,"height":700,"obscured":{{(obscured ? "true" : "false")}}}]""");

    /// <summary>A watched folder, a PokerStars table window, then ten copies of the sample's first hand, dated now, in the folder;
    /// the last one seats a newcomer in Villain2's place, whom no type fits yet.</summary>
    private static async Task PlayAtTableAsync(UiApp app)
    {
        // The folder is configured and the watchers reloaded before any history file is written
        // into it.
        var folder = Directory.CreateDirectory(Path.Combine(app.DataDirectory, "hh")).FullName;
        app.Services.GetRequiredService<AppConfig>().SetHhFolders([new HhFolder(Stars, folder)]);
        app.Services.GetRequiredService<ILiveSystemsHost>().ReloadHhFolders();
        await app.Services.GetRequiredService<AccountNicknameService>().FoldersChangedAsync();
        TableWindow(app);
        // Takes the sample's first hand (hands are split by two blank lines) and replaces its
        // timestamp, including the bracketed second time, with the current local time.
        var hand = Regex.Replace(File.ReadAllText(Sample).Split("\n\n\n")[0], @"\d{4}/\d\d/\d\d [\d:]+ CET \[.+?\]",
            DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
        // Range(10, 10) yields 10 to 19, giving ids #250000000010 to #250000000019, so the ten
        // copies are distinct hands; copy 19, the last one, swaps Villain2 for Villain4.
        File.WriteAllText(Path.Combine(folder, "HH20240501 Alpha II.txt"),
            string.Concat(Enumerable.Range(10, 10).Select(i => (i == 19 ? hand.Replace("Villain2", "Villain4") : hand).Replace("#250000000001", $"#2500000000{i}") + "\n\n\n")));
    }

    private static void ShowsTheTable(UiApp app, IRenderedComponent<Sessione> cut)
    {
        Assert.Contains(string.Format(app.L["live.table.hands"], 10), cut.Markup);
        Assert.Contains("<td>100%</td><td>0%</td>", cut.Markup); // Villain1: VPIP, PFR
        // The opponent types as the Opponents page labels them: Villain1 is a fish, the newcomer has none yet.
        Assert.Contains("href=\"avversari?player=pokerstars.it%7Cvillain1&amp;format=cash.nlhe.6\"", cut.Markup); // at the table's format
        // Villain4 sits only in the last copy, which is why it shows no type yet.
        Assert.Matches(@"Villain1</a></td>\s*<td>Fish</td>[\s\S]*Villain4</a></td>\s*<td>\?</td>", cut.Markup);
        Assert.Contains("HUD · Alpha II", cut.Markup);
        Assert.Contains("VPIP 100 PFR 0", cut.Markup);
        Assert.Contains("<td>Ah Kd</td>", cut.Markup); // Hero's recent hands
        Assert.Contains("<td>Value</td>", cut.Markup);
    }

    [Fact]
    public async Task Contatti_sends_a_support_message()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Contatti>();

        // Fills the subject input and the message, then sends with the primary button.
        await cut.InvokeAsync(() => cut.Find("input.input").Input("Prova"));
        await cut.InvokeAsync(() => cut.Find("textarea").Input("Il messaggio"));
        await cut.InvokeAsync(() => cut.Find("button.btn.primary").Click());

        cut.WaitForAssertion(() => Assert.Contains(app.L["contact.sent.title"], cut.Markup), Wait);
    }

    [Fact]
    public async Task Impostazioni_switches_the_theme()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Impostazioni>();

        await app.ClickAsync((IRenderedComponent<IComponent>)cut, "settings.appearance.dark");

        Assert.Equal("dark", app.Services.GetRequiredService<AppConfig>().GetTheme());
        // The theme is both saved in the config and pushed to the page through JS interop.
        Assert.Contains(app.JSInterop.Invocations, i => i.Identifier == "melrano.setTheme" && Equals(i.Arguments[0], "dark"));
    }

    [Fact]
    public async Task Account_changes_the_username()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Account>();
        // A suffix of at most five digits keeps the name within the 20-character field: 8 + 5 =
        // 13.
        var name = "renamed_" + Random.Shared.Next(100000);

        // The field unlocks once the current username has loaded.
        cut.WaitForAssertion(() => Assert.False(cut.Find("input[maxlength='20']").HasAttribute("disabled")), Wait);
        await cut.InvokeAsync(() => cut.Find("input[maxlength='20']").Input(name));
        await app.ClickAsync((IRenderedComponent<IComponent>)cut, "account.profile.save");

        cut.WaitForAssertion(() => Assert.Contains(app.L["account.msg.username_updated"], cut.Markup), Wait);
    }

    [Fact]
    public async Task Account_lists_the_receipts_of_a_paid_account()
    {
        await using var app = await ReadyAsync();
        // Marks the signed-in user as paid on the server before the page renders, so the receipts
        // list has an entry.
        await server.PaidAsync(app.Services.GetRequiredService<AuthService>().Current!.UserId, "ia_nl5");
        var cut = app.Render<Account>();

        cut.WaitForAssertion(() => Assert.Contains(app.L["account.receipts.status.paid"], cut.Markup), Wait);
    }

    [Fact]
    public async Task Account_syncs_the_counters_now_and_says_what_moved()
    {
        await using var app = await ReadyAsync();
        // The sign-in's own sync ends first, so the imported counters are the ones the click sends.
        var log = (IActivityLogReader)app.Services.GetRequiredService<IActivityLog>();
        // Polls the activity log until an entry starting with Pull shows up, and fails after Wait.
        Assert.True(SpinWait.SpinUntil(() => log.Snapshot().Any(e => e.Message.StartsWith("Pull")), Wait));
        Import(app);
        var cut = app.Render<Account>();

        await app.ClickAsync((IRenderedComponent<IComponent>)cut, "account.sync.now");

        // The feedback must match the whole sentence: counters sent in some contexts, and nothing
        // to download.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(".bk-feedback"), p =>
            Regex.IsMatch(p.TextContent, @"^Inviati \d+ contatori in \d+ contesti\. Niente da scaricare\.$")), Wait);
    }

    [Fact]
    public async Task Piani_asks_before_buying_during_the_trial()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Piani>();

        // Clicking inside WaitForAssertion retries until the plan cards have rendered.
        cut.WaitForAssertion(() => cut.FindAll(".plan-card button.btn.primary")[0].Click(), Wait);

        cut.WaitForAssertion(() => Assert.Contains(app.L["plans.trial_confirm.title_base"], cut.Markup), Wait);
    }

    [Fact]
    public async Task Import_reads_an_uploaded_hand_history()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Import>();

        // Uploads the sample text as a file through the page's InputFile component.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(File.ReadAllText(Sample), "HH20240501 Alpha II.txt"));

        cut.WaitForAssertion(() => Assert.Equal(2, app.Services.GetRequiredService<HandsRepository>().CountHands()), Wait);
    }

    [Fact]
    public async Task Mani_counts_the_imported_hands()
    {
        await using var app = await ReadyAsync();
        Import(app);

        var cut = app.Render<Mani>();

        // The import ran before rendering, so the count is checked on the first render with no
        // wait.
        Assert.Contains(string.Format(app.L["mani.count"], 2), cut.Markup);
    }

    [Fact]
    public async Task Avversari_lists_the_opponents_of_the_imported_hands()
    {
        await using var app = await ReadyAsync();
        Import(app);

        var cut = app.Render<Avversari>();

        // Finds the all-opponents group button by its localized title and clicks it before looking
        // for Villain1.
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.GetAttribute("title") == app.L["opponents.group.all_title"]).Click());
        cut.WaitForAssertion(() => Assert.Contains("Villain1", cut.Markup), Wait);
    }

    /// <summary>Two more hands at the sample's table: Hero calls a raise and folds the flop (-€0.06), then folds first in (€0).</summary>
    private const string CallAndFold = """
        PokerStars Hand #250000000005:  Hold'em No Limit (€0.01/€0.02 EUR) - 2024/05/01 21:03:00 CET [2024/05/01 15:03:00 ET]
        Table 'Alpha II' 6-max Seat #1 is the button
        Seat 1: Villain1 (€2 in chips)
        Seat 2: Hero (€2.50 in chips)
        Seat 4: Villain3 (€2 in chips)
        Hero: posts small blind €0.01
        Villain3: posts big blind €0.02
        *** HOLE CARDS ***
        Dealt to Hero [9c 8c]
        Villain1: raises €0.04 to €0.06
        Hero: calls €0.05
        Villain3: folds
        *** FLOP *** [As Kd 2h]
        Hero: checks
        Villain1: bets €0.08
        Hero: folds
        Uncalled bet (€0.08) returned to Villain1
        Villain1 collected €0.14 from pot
        *** SUMMARY ***
        Total pot €0.14 | Rake €0
        Board [As Kd 2h]
        Seat 1: Villain1 (button) collected (€0.14)
        Seat 2: Hero (small blind) folded on the Flop
        Seat 4: Villain3 (big blind) folded before Flop



        PokerStars Hand #250000000006:  Hold'em No Limit (€0.01/€0.02 EUR) - 2024/05/01 21:04:00 CET [2024/05/01 15:04:00 ET]
        Table 'Alpha II' 6-max Seat #2 is the button
        Seat 1: Villain1 (€2.14 in chips)
        Seat 2: Hero (€2.44 in chips)
        Seat 4: Villain3 (€2 in chips)
        Villain3: posts small blind €0.01
        Villain1: posts big blind €0.02
        *** HOLE CARDS ***
        Dealt to Hero [7h 2c]
        Hero: folds
        Villain3: folds
        Uncalled bet (€0.01) returned to Villain1
        Villain1 collected €0.02 from pot
        *** SUMMARY ***
        Total pot €0.02 | Rake €0
        Seat 1: Villain1 (big blind) collected (€0.02)
        Seat 2: Hero (button) folded before Flop (didn't bet)
        Seat 4: Villain3 (small blind) folded before Flop
        """;

    [Fact]
    public async Task Analisi_shows_the_heros_vpip_pfr_net_and_bb_per_100()
    {
        await using var app = await ReadyAsync();
        Import(app);
        var extra = Path.Combine(app.DataDirectory, "HH20240501 Alpha II b.txt");
        File.WriteAllText(extra, CallAndFold);
        // The extra file adds hands 5 and 6, two new ones, for four hands in all.
        Assert.Equal(2, app.Services.GetRequiredService<ImportCoordinator>().ImportPaths([extra]).HandsInserted);

        var cut = app.Render<Analisi>();

        // Four hands: raise +€0.43, 3-bet +€0.07, call -€0.06, fold €0. VPIP 3/4, PFR 2/4;
        // bb/100 is the mean of 21.5, 3.5, -3 and 0 bb, times 100.
        cut.WaitForAssertion(() =>
        {
            Assert.Contains(string.Format(app.L["analysis.hands_in_period"], 4), cut.Markup);
            // 0.43 + 0.07 − 0.06 + 0 = 0.44.
            Assert.Equal("+€0.44", Cell(cut, "P&L"));
            // 21.5 + 3.5 − 3 + 0 = 22 bb over 4 hands is 5.5 bb a hand, shown as 550.0 per 100.
            Assert.Equal("550.0", Cell(cut, "Winrate"));
            Assert.Equal(("75%", "4"), Row(cut, "VPIP"));
            Assert.Equal(("50%", "4"), Row(cut, "PFR"));
        }, Wait);
    }

    /// <summary>
    /// Value of the stat box whose label text is label; Single fails when none or several match.
    /// </summary>
    private static string Cell(IRenderedComponent<Analisi> cut, string label) =>
        cut.FindAll(".statbox-cell").Single(c => c.QuerySelector(".statbox-label")!.TextContent == label).QuerySelector(".statbox-value")!.TextContent;

    /// <summary>
    /// Value and opportunity count, taken from the second and third cells of the row labelled
    /// label.
    /// </summary>
    private static (string Value, string Opportunities) Row(IRenderedComponent<Analisi> cut, string label)
    {
        var cells = cut.FindAll("tr").Single(r => r.QuerySelector("td.label")?.TextContent == label).QuerySelectorAll("td");
        return (cells[1].TextContent, cells[2].TextContent);
    }

    [Fact]
    public async Task Bankroll_adds_a_movement()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Bankroll>();

        await app.ClickAsync((IRenderedComponent<IComponent>)cut, "bankroll.add_movement");
        await cut.InvokeAsync(() => cut.Find(".modal-card input[type=number]").Change("100"));
        await app.ClickAsync((IRenderedComponent<IComponent>)cut, "bankroll.modal.add");

        // 100 entered is stored as 10000 cents.
        Assert.Equal(10000, Assert.Single(app.Services.GetRequiredService<BankrollRepository>().ListMovements()).AmountCents);
    }

    [Fact]
    public async Task Bankroll_advice_counts_the_buy_ins_of_the_total_at_each_stake()
    {
        await using var app = await ReadyAsync();
        Import(app);
        // A single initial movement of 9950 cents in EUR for pokerstars.it.
        app.Services.GetRequiredService<BankrollRepository>().AddMovement(new BankrollMovement("", Stars, "initial", 9950, "EUR", "2024-04-01T00:00:00", null));

        var cut = app.Render<Bankroll>();

        // €99.50 deposited and €0.50 won at the tables make €100: 50 buy-ins of NL2 (€2), 20 of NL5 (€5), and so on.
        cut.WaitForAssertion(() => Assert.Equal(["NL2 50", "NL5 20", "NL10 10", "NL25 4", "NL50 2", "NL100 1"],
            cut.FindAll(".bk-adv-table tbody tr").Select(r => r.Children[0].TextContent + " " + r.Children[1].TextContent)), Wait);
        // The one room's share is the whole pie, drawn round through its bottom point.
        Assert.Contains("A 48 48 0 0 1 50 98", cut.Find(".pie-chart path").GetAttribute("d"));
    }

    [Fact]
    public async Task Coaching_analyses_a_pasted_hand()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Coaching>();
        var hand = File.ReadAllText(Sample).Split("\n\n\n")[0];

        await cut.InvokeAsync(() => cut.Find("#iaComposer").Input(hand));
        // Analysing asks for consent first, and accepting it lets the analysis go ahead.
        await app.ClickAsync((IRenderedComponent<IComponent>)cut, "ia.analyze");
        await app.ClickAsync((IRenderedComponent<IComponent>)cut, "ia.consent.accept");

        cut.WaitForAssertion(() => Assert.Contains("ia-analysis-text", cut.Markup), Wait);
    }

    [Fact]
    public async Task A_request_replaced_while_its_checks_run_starts_nothing_of_its_own()
    {
        await using var app = await ReadyAsync();
        // Consent is granted up front, so no consent step stands between a request and its checks.
        app.Services.GetRequiredService<AppConfig>().SetHandSharingConsent(HandSharingConsent.Granted);
        var conversation = app.Services.GetRequiredService<AiConversation>();

        // Both renders in one turn of the renderer, with the plan to be read again, so the first request's checks are still
        // awaiting when it is replaced.
        IRenderedComponent<AnalysisResultView> cut = null!;
        await app.Renderer.Dispatcher.InvokeAsync(() =>
        {
            app.Services.GetRequiredService<EntitlementService>().Invalidate();
            cut = app.Render<AnalysisResultView>(p => p.Add(x => x.Request, new AiRequest("id 1", AiRequestKind.HandId, "1")));
            cut.Render(p => p.Add(x => x.Request, new AiRequest("id 2", AiRequestKind.HandId, "2")));
        });

        // Waits until the conversation has at least one item.
        cut.WaitForAssertion(() => Assert.NotEmpty(conversation.Items), Wait);
        // Gives the replaced request a second to add anything of its own before checking that only
        // id 2 is there.
        await Task.Delay(1000);
        Assert.Equal("id 2", Assert.Single(conversation.Items).Label);
    }
}
