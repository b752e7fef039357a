/*
 * Reads PokerStars and Sisal text hand histories into hand models. SplitHands cuts a file at every
 * header line, IsExcludedBlock filters out tournament, play-money and non-Hold'em blocks, and
 * Build turns one block into a hand. Read makes a single pass over the block's lines while
 * tracking the current street, the chips each player has put in on that street, dealt, shown and
 * mucked cards, and winnings. The hero is the player named in the "Dealt to" line; a block without
 * one gives null.
 */
using System.Text.RegularExpressions;
using MelraNo.Core.Hands;

namespace MelraNo.Core.Parsing.Platforms.PokerStars;

/// <summary>
/// Reads the text hand histories of the PokerStars and Sisal clients: one hand per header line
/// (<c>PokerStars Hand #…: Hold'em No Limit (€0.01/€0.02 EUR) - 2024/05/01 21:00:00 CET</c>),
/// amounts in English format with a currency sign.
/// </summary>
internal static partial class HandStarsBuilder
{
    /// <summary>
    /// Every hand gets this one platform code, whether its header says PokerStars or Sisal.
    /// </summary>
    private const string Platform = "pokerstars.it";
    private const string Nlhe = "Hold'em No Limit";

    /// <summary>
    /// Groups: 1 is the hand id, 2 the game text, 3 the stakes inside the parentheses, 4 the date
    /// and time, and 5 the optional zone abbreviation. Multiline lets ^ match at the start of each
    /// line, so one file can hold many headers.
    /// </summary>
    [GeneratedRegex(@"^\uFEFF?(?:PokerStars|Sisal)[^\r\n#]*? Hand #(\d+):\s+(.+?) \(([^)\r\n]*)\) - (\d{4}/\d{2}/\d{2} \d{1,2}:\d{2}:\d{2})(?: ([A-Z]{2,4}))?", RegexOptions.Multiline)]
    private static partial Regex HeaderRe();

    /// <summary>
    /// For "€0.01/€0.02 EUR", group 1 is "€", group 3 is "0.02" and group 4 is "EUR". Stakes with
    /// neither a sign nor a code count as play money.
    /// </summary>
    [GeneratedRegex(@"^([€$]?)([\d.,]+)/[€$]?([\d.,]+)(?: (EUR|USD))?$")]
    private static partial Regex StakesRe();

    /// <summary>
    /// Group 1 is the table name, group 2 the optional seat count and group 3 the button seat.
    /// </summary>
    [GeneratedRegex(@"^Table '(.+)' (?:(\d+)-max )?(?:\(Play Money\) )?Seat #(\d+) is the button")]
    private static partial Regex TableRe();

    /// <summary>
    /// Group 4 is whatever follows the chips parenthesis; Read uses it to skip seats marked
    /// "sitting out".
    /// </summary>
    [GeneratedRegex(@"^Seat (\d+): (.+?) \([€$]?([\d.,]+) in chips[^)]*\)(.*)$")]
    private static partial Regex SeatRe();

    /// <summary>
    /// Group 2 is the first amount, group 3 the "to" total of a raise, and group 4 is set when the
    /// action is all-in.
    /// </summary>
    [GeneratedRegex(@"^(posts small blind|posts big blind|posts small & big blinds|posts the ante|folds|checks|calls|bets|raises)(?: [€$]?([\d.,]+))?(?: to [€$]?([\d.,]+))?( and is all-in)?")]
    private static partial Regex ActionRe();

    /// <summary>
    /// The greedy .* puts the last bracket pair in group 2. So "*** TURN *** [As Kd 2c] [7h]" gives
    /// "7h", which is why turn and river take cards[^1].
    /// </summary>
    [GeneratedRegex(@"^\*\*\* (FLOP|TURN|RIVER) \*\*\*.*\[([^\]]+)\]\s*$")]
    private static partial Regex StreetRe();

    [GeneratedRegex(@"\[([^\]]+)\]")]
    private static partial Regex CardsRe();

    [GeneratedRegex(@"Hand #(\d+)")]
    private static partial Regex HandIdRe();

    /// <summary>
    /// Only the name part is tested. It needs "HH", eight digits, a space and a .txt ending.
    /// </summary>
    [GeneratedRegex(@"^HH\d{8} .+\.txt$", RegexOptions.IgnoreCase)]
    private static partial Regex FileNameRe();

    internal static string? HandIdInFragment(string text) => HandIdRe().Match(text) is { Success: true } m ? m.Groups[1].Value : null;

    internal static bool RecognizesText(string text) => HeaderRe().IsMatch(text);

    internal static bool ContainsBrandMarker(string text) =>
        text.Contains("PokerStars", StringComparison.OrdinalIgnoreCase) || text.Contains("Sisal", StringComparison.OrdinalIgnoreCase);

    internal static bool IsHhFileName(string fileName) => FileNameRe().IsMatch(Path.GetFileName(fileName));

    internal static IReadOnlyList<string> SplitHands(string fileText)
    {
        // Each header starts a block that runs up to the next header. Any text before the first
        // header is dropped.
        var starts = HeaderRe().Matches(fileText).Select(m => m.Index).ToList();
        var blocks = new List<string>(starts.Count);
        for (var i = 0; i < starts.Count; i++)
        {
            var end = i + 1 < starts.Count ? starts[i + 1] : fileText.Length;
            // Stripping the BOM and blanks makes each block begin with its header line.
            blocks.Add(fileText[starts[i]..end].Trim().TrimStart('\uFEFF'));
        }
        return blocks;
    }

    /// <summary>Tournaments, play money and games other than No Limit Hold'em are not imported.</summary>
    internal static bool IsExcludedBlock(string block) =>
        HeaderRe().Match(block) is { Success: true } m
        && (m.Groups[2].Value.Contains("Tournament", StringComparison.Ordinal)
            || StakesRe().Match(m.Groups[3].Value) is not { Success: true } s || (s.Groups[1].Length == 0 && s.Groups[4].Length == 0)
            || !IsNlhe(m));

    /// <summary>
    /// Returns false for a block that has no header, so such a block is not reported as a variant.
    /// </summary>
    internal static bool IsUnsupportedVariantBlock(string block) => HeaderRe().Match(block) is { Success: true } m && !IsNlhe(m);

    private static bool IsNlhe(Match header) => header.Groups[2].Value.Contains(Nlhe, StringComparison.Ordinal);

    /// <summary>The hand of one block, its date moved into <paramref name="zone"/>; null when the block is not a readable hand with a hero.</summary>
    internal static HandModel? Build(string raw, TimeZoneInfo zone)
    {
        // Bad numbers or dates inside Read give null rather than an exception. Other exception
        // types still propagate.
        try { return Read(raw, zone); }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }

    private static HandModel? Read(string raw, TimeZoneInfo zone)
    {
        // Dropping \r and trimming each line lets the ^-anchored line patterns match CRLF files.
        var lines = raw.Replace("\r", "").Split('\n').Select(l => l.Trim()).ToList();
        var header = HeaderRe().Match(raw.TrimStart());
        // The first "Table '…'" line found in the block is the one used.
        var table = lines.Select(l => TableRe().Match(l)).FirstOrDefault(m => m.Success);
        var stakes = header.Success ? StakesRe().Match(header.Groups[3].Value) : null;
        // The block is not a hand without a header, a table line and readable stakes.
        if (!header.Success || table is null || stakes is not { Success: true }) return null;

        // The big blind is group 3 of the stakes. It caps the live part of a combined
        // small-and-big-blind post.
        var bb = HandStarsNumbers.ParseAmt(stakes.Groups[3].Value);
        var seats = new List<(int Number, string Name, decimal Stack)>();
        // Seats are read only before the first "*** " line. Sitting-out players get no seat and no
        // position.
        foreach (var l in lines.TakeWhile(l => !l.StartsWith("*** ", StringComparison.Ordinal)))
            if (SeatRe().Match(l) is { Success: true } s && !s.Groups[4].Value.Contains("sitting out", StringComparison.Ordinal))
                seats.Add((int.Parse(s.Groups[1].Value), s.Groups[2].Value, HandStarsNumbers.ParseAmt(s.Groups[3].Value)));
        // Longest names first, so a name that starts another one is never taken for it.
        var names = seats.Select(s => s.Name).OrderByDescending(n => n.Length).ToList();
        // Gives the seated name that the line starts with, followed by sep, or null when there is
        // none.
        string? Who(string line, string sep) => names.FirstOrDefault(n => line.StartsWith(n + sep, StringComparison.Ordinal));

        var streets = new[] { new List<HandAction>(), new List<HandAction>(), new List<HandAction>(), new List<HandAction>() };
        // Street 0 is preflop; a FLOP, TURN or RIVER marker moves the index to 1, 2 or 3.
        var street = 0;
        // Chips each player has in on the current street. It is used to turn a raise's "to" total
        // into the chips added.
        var committed = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var dealt = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var shown = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var mucked = new List<string>();
        var muckedCards = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var won = new Dictionary<string, decimal>(StringComparer.Ordinal);
        string? hero = null;
        IReadOnlyList<string>? flop = null;
        string? turn = null, river = null;
        // Once the summary starts, only "mucked [" seat lines are read, so its seat lines add no
        // actions.
        var summary = false;

        foreach (var l in lines)
        {
            if (l.StartsWith("*** SUMMARY ***", StringComparison.Ordinal)) { summary = true; continue; }
            if (summary)
            {
                // "Seat 3: Villain2 (big blind) mucked [Qs Qc]"
                if (l.StartsWith("Seat ", StringComparison.Ordinal) && l.Contains(" mucked [", StringComparison.Ordinal)
                    && Who(l[(l.IndexOf(": ", StringComparison.Ordinal) + 2)..], " ") is { } m)
                {
                    // The name is matched after "Seat N: " and must be followed by a space.
                    muckedCards[m] = Cards(CardsRe().Match(l).Groups[1].Value);
                    if (!mucked.Contains(m)) mucked.Add(m);
                }
                continue;
            }
            if (StreetRe().Match(l) is { Success: true } st)
            {
                // Any marker that is not FLOP or TURN is taken as the river.
                street = st.Groups[1].Value switch { "FLOP" => 1, "TURN" => 2, _ => 3 };
                var cards = Cards(st.Groups[2].Value);
                if (street == 1) flop = cards; else if (street == 2) turn = cards[^1]; else river = cards[^1];
                // Raise totals restart on each street, so what was put in earlier no longer
                // counts.
                committed.Clear();
                continue;
            }
            // "Dealt to " is nine characters long. If more than one such line names a seated
            // player, the last one sets the hero.
            if (l.StartsWith("Dealt to ", StringComparison.Ordinal) && Who(l[9..], " [") is { } d)
            {
                hero = d;
                dealt[d] = Cards(CardsRe().Match(l).Groups[1].Value);
                continue;
            }
            if (Who(l, " collected ") is { } w)
            {
                // "Hero collected €0.05 from pot" gives "0.05". Several pots collected by one
                // player are added together.
                var amt = l[(w.Length + " collected ".Length)..].Split(' ')[0].TrimStart('€', '$');
                won[w] = won.GetValueOrDefault(w) + HandStarsNumbers.ParseAmt(amt);
                continue;
            }
            // All remaining lines must start with a seated name followed by ": ".
            if (Who(l, ": ") is not { } p) continue;
            var rest = l[(p.Length + 2)..];
            if (rest.StartsWith("shows [", StringComparison.Ordinal)) { shown[p] = Cards(CardsRe().Match(rest).Groups[1].Value); continue; }
            // A muck without shown cards lists the player but records no cards.
            if (rest.StartsWith("mucks hand", StringComparison.Ordinal)) { if (!mucked.Contains(p)) mucked.Add(p); continue; }
            if (ActionRe().Match(rest) is not { Success: true } a) continue;
            var verb = a.Groups[1].Value;
            var amount = a.Groups[2].Success ? HandStarsNumbers.ParseAmt(a.Groups[2].Value) : (decimal?)null;
            // A player who posted the 0.02 big blind and then "raises 0.04 to 0.06" has 0.02 in
            // before, so the raise adds 0.06 − 0.02 = 0.04.
            var before = committed.GetValueOrDefault(p);
            // A raise is written "raises X to Y": the chips it puts in are Y less what he already had in on the street.
            if (verb == "raises") amount = HandStarsNumbers.ParseAmt(a.Groups[3].Value) - before;
            // The all-in suffix wins over calls, bets and raises. Every kind of post falls through
            // to Post.
            var type = verb switch
            {
                "folds" => ActionType.Fold,
                "checks" => ActionType.Check,
                _ when a.Groups[4].Success => ActionType.AllIn,
                "calls" => ActionType.Call,
                "bets" => ActionType.Bet,
                "raises" => ActionType.Raise,
                _ => ActionType.Post,
            };
            // The ante is dead money and a dead small blind does not count towards the call.
            if (verb != "posts the ante")
                committed[p] = before + (verb == "posts small & big blinds" ? Math.Min(amount ?? 0, bb) : amount ?? 0);
            streets[street].Add(new HandAction(p, type, amount));
        }
        // A block with seats and actions but no dealt cards for a seated player is dropped.
        if (hero is null) return null;

        // The button seat comes from the table line. SeatPositions.Assign uses the last occupied
        // seat before it when that seat is empty.
        var positions = SeatPositions.Assign(seats.Select(s => s.Number).ToList(), int.Parse(table.Groups[3].Value));
        return new HandModel
        {
            HandId = header.Groups[1].Value,
            PlatformCode = Platform,
            Date = ToZone(DateTime.ParseExact(header.Groups[4].Value, "yyyy/MM/dd H:mm:ss", System.Globalization.CultureInfo.InvariantCulture), header.Groups[5].Value, zone),
            TableName = table.Groups[1].Value,
            GameType = header.Groups[2].Value.Contains("Tournament", StringComparison.Ordinal) ? null : GameType.Cash,
            Game = IsNlhe(header) ? PokerGame.Nlhe : null,
            Currency = stakes.Groups[4].Value == "USD" || stakes.Groups[1].Value == "$" ? Currency.Usd
                : stakes.Groups[4].Value == "EUR" || stakes.Groups[1].Value == "€" ? Currency.Eur : null,
            Bb = bb,
            MaxPlayers = table.Groups[2].Success ? int.Parse(table.Groups[2].Value) : null,
            Hero = hero,
            Seats = [.. seats.Select(s => new Seat
            {
                Number = s.Number, Name = s.Name, Position = positions[s.Number], Stack = s.Stack,
                CardsDealt = dealt.GetValueOrDefault(s.Name) ?? [],
            })],
            Actions = new StreetActions(streets[0], streets[1], streets[2], streets[3]),
            Board = new Board(flop, turn, river),
            Showdown = new Showdown(shown, mucked, muckedCards, [.. won.Select(x => new Winner(x.Key, x.Value))]),
            Derived = new Derived(),
        };
    }

    /// <summary>
    /// Splits on spaces and drops empty entries, so "[As  Kd]" still gives two cards.
    /// </summary>
    private static IReadOnlyList<string> Cards(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The header's clock, read in the zone it names (CET, ET, UTC…) and moved into <paramref name="zone"/>; as written when the zone is not named.</summary>
    private static DateTime ToZone(DateTime clock, string abbreviation, TimeZoneInfo zone)
    {
        // Only these abbreviations are mapped to IANA zone ids; any other abbreviation, or none,
        // leaves the clock as written.
        var id = abbreviation switch
        {
            "CET" or "CEST" => "Europe/Rome",
            "ET" or "EST" or "EDT" => "America/New_York",
            "UTC" or "GMT" => "UTC",
            _ => null,
        };
        // The clock is converted only when the zone is mapped and found on the system; otherwise
        // it is returned unchanged.
        return id is not null && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var from)
            ? TimeZoneInfo.ConvertTime(clock, from, zone)
            : clock;
    }
}
