using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using MelraNo.Core.Hands;

namespace MelraNo.Core.Parsing.Platforms.IPoker;

/// <summary>
/// Reads the iPoker XML hand histories of the Lottomatica client: a <c>&lt;session&gt;</c> with its
/// <c>&lt;general&gt;</c> (nickname, table, game, currency, blinds, seats) and one <c>&lt;game gamecode&gt;</c>
/// per hand, holding players, rounds of actions and cards written suit first (<c>SA H10</c>).
/// Amounts carry a currency sign and a decimal comma (<c>€0,02</c>).
/// </summary>
internal static partial class HandIPokerBuilder
{
    [GeneratedRegex(@"gamecode=""(\d+)""")]
    private static partial Regex GameCodeRe();

    [GeneratedRegex(@"\bNL\b.*\bHold'?em\b|\bHold'?em\b.*\bNL\b", RegexOptions.IgnoreCase)]
    private static partial Regex NlheRe();

    [GeneratedRegex(@"[\s,]+")]
    private static partial Regex KeySpaceRe();

    internal static string? HandIdInFragment(string text) => GameCodeRe().Match(text) is { Success: true } m ? m.Groups[1].Value : null;

    internal static bool ContainsBrandMarker(string text) => text.Contains("<session sessioncode=", StringComparison.Ordinal);

    internal static bool RecognizesText(string text) =>
        ContainsBrandMarker(text) && text.Contains("<general>", StringComparison.Ordinal) && text.Contains("<game gamecode=", StringComparison.Ordinal);

    /// <summary>A session file the client has opened but where no hand was played yet.</summary>
    internal static bool IsEmptyOwnFile(string text) => ContainsBrandMarker(text) && !text.Contains("<game ", StringComparison.Ordinal);

    internal static bool IsHhFileName(string fileName) => Path.GetExtension(fileName).Equals(".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>The table key shared by hands and windows: commas dropped and blanks collapsed, so <c>Ween II, 1260147795</c> reads <c>Ween II 1260147795</c>.</summary>
    internal static string TableKey(string name) => KeySpaceRe().Replace(name, " ").Trim();

    /// <summary>One block per game, each wrapped in its session with the session's general part so it reads on its own.</summary>
    internal static IReadOnlyList<string> SplitHands(string fileText)
    {
        if (!RecognizesText(fileText)) return [];
        XDocument doc;
        try { doc = XDocument.Parse(fileText.TrimStart('\uFEFF')); }
        catch (XmlException) { return []; }
        return [.. doc.Descendants("session").SelectMany(s => s.Elements("game").Select(g =>
            new XElement(s.Name, s.Attributes(), s.Element("general"), g).ToString()))];
    }

    internal static bool IsExcludedBlock(string block) =>
        General(block) is { } g && (g.Element("tournamentcode") is not null || Text(g, "currency") is null || !IsNlhe(g));

    internal static bool IsUnsupportedVariantBlock(string block) => General(block) is { } g && !IsNlhe(g);

    private static bool IsNlhe(XElement general) => NlheRe().IsMatch(Text(general, "gametype") ?? "");

    private static XElement? General(string block)
    {
        try { return XDocument.Parse(block.TrimStart('\uFEFF')).Root?.Element("general"); }
        catch (XmlException) { return null; }
    }

    private static string? Text(XElement? e, string name) => e?.Element(name)?.Value.Trim() is { Length: > 0 } v ? v : null;

    /// <summary>The hand of the block's first game; null when the block is not a readable hand.</summary>
    internal static HandModel? Build(string raw)
    {
        XElement session;
        try { session = XDocument.Parse(raw.TrimStart('\uFEFF')).Root!; }
        catch (XmlException) { return null; }
        var general = session.Element("general");
        var game = session.Element("game");
        var hero = Text(general, "nickname");
        if (general is null || game is null || hero is null || game.Attribute("gamecode")?.Value is not { Length: > 0 } id) return null;

        var players = game.Element("general")?.Element("players")?.Elements("player")
            .Select(p => (Number: (int?)p.Attribute("seat") ?? 0, Name: (string?)p.Attribute("name") ?? "", Stack: Amount((string?)p.Attribute("chips")),
                Dealer: (string?)p.Attribute("dealer") == "1", Win: Amount((string?)p.Attribute("win"))))
            .OrderBy(p => p.Number).ToList() ?? [];
        if (players.Count == 0) return null;

        var pockets = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var streets = new[] { new List<HandAction>(), new List<HandAction>(), new List<HandAction>(), new List<HandAction>() };
        IReadOnlyList<string>? flop = null;
        string? turn = null, river = null;
        foreach (var round in game.Elements("round"))
        {
            // Round 0 holds the blinds and round 1 the preflop betting; 2, 3 and 4 are flop, turn and river.
            var street = Math.Clamp(((int?)round.Attribute("no") ?? 0) - 1, 0, 3);
            foreach (var c in round.Elements("cards"))
            {
                var cards = HandIPokerCards.Parse(c.Value);
                switch ((string?)c.Attribute("type"))
                {
                    case "Pocket" when cards is not null && (string?)c.Attribute("player") is { } who: pockets[who] = cards; break;
                    case "Flop": flop = cards; break;
                    case "Turn": turn = cards?[^1]; break;
                    case "River": river = cards?[^1]; break;
                }
            }
            foreach (var a in round.Elements("action"))
            {
                ActionType? type = (int?)a.Attribute("type") switch
                {
                    0 => ActionType.Fold,
                    1 or 2 or 15 => ActionType.Post,
                    3 => ActionType.Call,
                    4 => ActionType.Check,
                    5 => ActionType.Bet,
                    7 => ActionType.AllIn,
                    23 => ActionType.Raise,
                    _ => null,
                };
                if (type is { } t && (string?)a.Attribute("player") is { } who)
                    streets[street].Add(new HandAction(who, t, t is ActionType.Fold or ActionType.Check ? null : Amount((string?)a.Attribute("sum"))));
            }
        }

        // Who was still in at the end shows or mucks; a showdown needs two of them.
        var folded = streets.SelectMany(s => s).Where(a => a.Action == ActionType.Fold).Select(a => a.Player).ToHashSet(StringComparer.Ordinal);
        var left = players.Where(p => !folded.Contains(p.Name)).Select(p => p.Name).ToList();
        var atShowdown = left.Count >= 2 ? left : [];
        var positions = SeatPositions.Assign(players.Select(p => p.Number).ToList(), players.FirstOrDefault(p => p.Dealer).Number is var d and > 0 ? d : players[0].Number);
        var bigBlind = Amount(Text(general, "bigblind"));
        var currency = Text(general, "currency") switch { "EUR" => Currency.Eur, "USD" => Currency.Usd, null => (Currency?)null, _ => Currency.Unknown };
        return new HandModel
        {
            HandId = id,
            PlatformCode = ParserIPoker.PlatformCode,
            Date = DateTime.TryParse(Text(game.Element("general"), "startdate") ?? Text(general, "startdate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : default,
            TableName = TableKey(Text(general, "tablename") ?? ""),
            GameType = general.Element("tournamentcode") is null ? GameType.Cash : null,
            Game = IsNlhe(general) ? PokerGame.Nlhe : null,
            Currency = currency,
            Bb = bigBlind,
            MaxPlayers = int.TryParse(Text(general, "maxplayers"), out var max) ? max : null,
            Hero = hero,
            Seats = [.. players.Select(p => new Seat
            {
                Number = p.Number, Name = p.Name, Position = positions[p.Number], Stack = p.Stack,
                CardsDealt = pockets.GetValueOrDefault(p.Name) ?? [],
            })],
            Actions = new StreetActions(streets[0], streets[1], streets[2], streets[3]),
            Board = new Board(flop, turn, river),
            Showdown = new Showdown(
                atShowdown.Where(pockets.ContainsKey).ToDictionary(n => n, n => pockets[n], StringComparer.Ordinal),
                [.. atShowdown.Where(n => !pockets.ContainsKey(n))],
                new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal),
                [.. players.Where(p => p.Win > 0).Select(p => new Winner(p.Name, p.Win))]),
            Derived = new Derived(),
        };
    }

    /// <summary>An amount such as <c>€1.250,50</c> or <c>0,02</c>: the last separator is the decimal one when both appear, a lone comma is decimal.</summary>
    private static decimal Amount(string? text)
    {
        var s = new string((text ?? "").Where(c => char.IsDigit(c) || c is ',' or '.').ToArray());
        if (!s.Any(char.IsDigit)) return 0;
        var comma = s.LastIndexOf(',');
        var dot = s.LastIndexOf('.');
        s = comma > dot ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        return decimal.Parse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    }
}
