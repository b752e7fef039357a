using Bunit;
using MelraNo.Data;
using MelraNo.Tests.Cloud;
using MelraNo.Ui.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Ui;

/// <summary>One job per page, through the page with the app's own registrations, for a new trial account.</summary>
[Collection(StandInCollection.Name)]
public class PageTests(StandIn server)
{
    private const string Stars = "pokerstars.it";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private static string Sample => Path.Combine(AppContext.BaseDirectory, "Parsing", "Samples", "HH20240501 Alpha II.txt");

    private async Task<UiApp> ReadyAsync()
    {
        var app = new UiApp(server);
        await app.ReadyAsync();
        app.Services.GetRequiredService<AppConfig>().SetAccountNickname(Stars, "Hero");
        return app;
    }

    private static void Import(UiApp app) =>
        Assert.Equal(2, app.Services.GetRequiredService<ImportCoordinator>().ImportPaths([Sample]).HandsInserted);

    [Fact]
    public async Task Contatti_sends_a_support_message()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Contatti>();

        cut.Find("input.input").Input("Prova");
        cut.Find("textarea").Input("Il messaggio");
        cut.Find("button.btn.primary").Click();

        cut.WaitForAssertion(() => Assert.Contains(app.L["contact.sent.title"], cut.Markup), Wait);
    }

    [Fact]
    public async Task Impostazioni_switches_the_theme()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Impostazioni>();

        app.Button((IRenderedComponent<IComponent>)cut, "settings.appearance.dark").Click();

        Assert.Equal("dark", app.Services.GetRequiredService<AppConfig>().GetTheme());
        Assert.Contains(app.JSInterop.Invocations, i => i.Identifier == "melrano.setTheme" && Equals(i.Arguments[0], "dark"));
    }

    [Fact]
    public async Task Account_changes_the_username()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Account>();
        var name = "renamed_" + Random.Shared.Next(100000);

        cut.WaitForElement("input[maxlength='20']", Wait).Input(name);
        app.Button((IRenderedComponent<IComponent>)cut, "account.profile.save").Click();

        cut.WaitForAssertion(() => Assert.Contains(app.L["account.msg.username_updated"], cut.Markup), Wait);
    }

    [Fact]
    public async Task Piani_asks_before_buying_during_the_trial()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Piani>();

        cut.WaitForAssertion(() => cut.FindAll(".plan-card button.btn.primary")[0].Click(), Wait);

        cut.WaitForAssertion(() => Assert.Contains(app.L["plans.trial_confirm.title_base"], cut.Markup), Wait);
    }

    [Fact]
    public async Task Import_reads_an_uploaded_hand_history()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Import>();

        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(File.ReadAllText(Sample), "HH20240501 Alpha II.txt"));

        cut.WaitForAssertion(() => Assert.Equal(2, app.Services.GetRequiredService<HandsRepository>().CountHands()), Wait);
    }

    [Fact]
    public async Task Mani_counts_the_imported_hands()
    {
        await using var app = await ReadyAsync();
        Import(app);

        var cut = app.Render<Mani>();

        Assert.Contains(string.Format(app.L["mani.count"], 2), cut.Markup);
    }

    [Fact]
    public async Task Avversari_lists_the_opponents_of_the_imported_hands()
    {
        await using var app = await ReadyAsync();
        Import(app);

        var cut = app.Render<Avversari>();

        cut.FindAll("button").Single(b => b.GetAttribute("title") == app.L["opponents.group.all_title"]).Click();
        cut.WaitForAssertion(() => Assert.Contains("Villain1", cut.Markup), Wait);
    }

    [Fact]
    public async Task Analisi_counts_the_hands_of_the_period()
    {
        await using var app = await ReadyAsync();
        Import(app);

        var cut = app.Render<Analisi>();

        cut.WaitForAssertion(() => Assert.Contains(string.Format(app.L["analysis.hands_in_period"], 2), cut.Markup), Wait);
    }

    [Fact]
    public async Task Bankroll_adds_a_movement()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Bankroll>();

        app.Button((IRenderedComponent<IComponent>)cut, "bankroll.add_movement").Click();
        cut.Find(".modal-card input[type=number]").Change("100");
        app.Button((IRenderedComponent<IComponent>)cut, "bankroll.modal.add").Click();

        Assert.Equal(10000, Assert.Single(app.Services.GetRequiredService<BankrollRepository>().ListMovements()).AmountCents);
    }

    [Fact]
    public async Task Coaching_analyses_a_pasted_hand()
    {
        await using var app = await ReadyAsync();
        var cut = app.Render<Coaching>();
        var hand = File.ReadAllText(Sample).Split("\n\n\n")[0];

        cut.Find("#iaComposer").Input(hand);
        app.Button((IRenderedComponent<IComponent>)cut, "ia.analyze").Click();
        app.Button((IRenderedComponent<IComponent>)cut, "ia.consent.accept").Click();

        cut.WaitForAssertion(() => Assert.Contains("ia-analysis-text", cut.Markup), Wait);
    }
}
