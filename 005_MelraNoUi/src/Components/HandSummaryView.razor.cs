/*
 * Renders a hand as an HTML summary: a title, then one block per existing street with a header
 * (the localized street name, the board cards visible by then, the pot at its start), the hero's
 * dealt cards on preflop only, a note for streets without action, and one row per action giving
 * player, position, wording and pot after. An outcome block follows when the showdown has shown
 * cards, mucks or winners, in that order. Amounts pass through Bb, cards through the Card fragment
 * and all fixed text through the injected localizer. Both parameters are read on every render, so
 * both must be set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Components;

/// <summary>
/// Street-by-street summary of a <see cref="HandModel"/>: board, pot and actions come from
/// <see cref="AnalysisStructuralFacts"/>, the action wording from
/// <see cref="MelraNo.Core.Hands.ActionType"/>, and a showdown section lists shown cards, mucks and
/// winners.
///
/// Positions come from <see cref="Seat.Position"/> of the seat with the same nick; a nick without a
/// seat has no position.
/// </summary>
public class HandSummaryView : ComponentBase
{
    /// <summary>
    /// Whitespace text placed between the spans of a row, so the spans are separated by whitespace
    /// in the rendered HTML.
    /// </summary>
    private const string Spacer = "\r\n                    ";
    /// <summary>
    /// The spacer plus an empty hs-after span, used by rows that have no pot-after value so that
    /// each row ends with an hs-after span, like the action rows do.
    /// </summary>
    private const string EmptyAfter = "\r\n                    <span class=\"hs-after\"></span>";

    /// <summary>
    /// Supplies the seats, hero, board and showdown; the street and action data come from Facts
    /// instead.
    /// </summary>
    [Parameter, EditorRequired] public required HandModel Hand { get; set; }
    /// <summary>
    /// Supplies the streets with their pots and actions, and the big blind that every amount is
    /// divided by.
    /// </summary>
    [Parameter, EditorRequired] public required AnalysisStructuralFacts Facts { get; set; }

    /// <summary>
    /// Resolves the "ia.hand.*" keys to display text; several of those texts are format strings
    /// whose {0}, {1} are filled in with string.Format.
    /// </summary>
    [Inject] private ILocalizer L { get; set; } = null!;

    /// <summary>
    /// Each builder call site has its own constant sequence number, and loop iterations reuse it,
    /// so the renderer's diff can pair frames from one render with frames from the next; new call
    /// sites need new numbers that do not clash with existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hand-summary");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "hs-title");
        builder.AddContent(4, L["ia.hand.title"]);
        builder.CloseElement();

        // Streets whose Exists flag is false get no block at all, and the board is recomputed for
        // each street so that later streets show more cards.
        foreach (StructuralStreet street in Facts.Streets.Where(s => s.Exists))
        {
            IReadOnlyList<string> board = BoardUpTo(street.Street);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "hs-street");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "hs-street-head");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "hs-street-name");
            builder.AddContent(11, L[StreetKey(street.Street)]);
            builder.CloseElement();
            // On preflop, or when the flop is not exactly three cards, the board span is left out
            // entirely rather than rendered empty.
            if (board.Count > 0)
            {
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "hs-board");
                foreach (string card in board)
                {
                    builder.AddContent(14, Card(card));
                }
                builder.CloseElement();
            }
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "hs-pot");
            // Bb divides by Facts.Bb and formats with "0.##" in invariant culture, so with a big
            // blind of 100 a pot of 150 shows as "1.5bb", 200 as "2bb" and 100/3 as "0.33bb";
            // Facts.Bb must be non-zero, because decimal division by zero throws.
            builder.AddContent(17, string.Format(L["ia.hand.pot"], Bb(street.PotAtStart)));
            builder.CloseElement();
            builder.CloseElement();

            // The hero row is emitted before the silent note and the actions, and only when the
            // hero's seat has dealt cards.
            if (IsPreflop(street.Street) && HoleCards.Count > 0)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "hs-row hs-hero");
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "hs-who");
                builder.AddContent(22, PromptSafeName.Of(Hand.Hero));
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "hs-pos");
                builder.AddContent(25, HeroPosition);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(26, Spacer);
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "hs-act");
                builder.AddContent(29, L["ia.hand.dealt"]);
                builder.AddContent(30, " ");
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "hs-cards");
                foreach (string card in HoleCards)
                {
                    builder.AddContent(33, Card(card));
                }
                builder.CloseElement();
                builder.CloseElement();
                // The dealt row has no pot value, so it is closed with the empty hs-after span.
                builder.AddMarkupContent(34, EmptyAfter);
                builder.CloseElement();
            }

            // A silent street still renders its action rows afterwards if it has any.
            if (street.IsSilent)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "hs-silent");
                builder.AddContent(37, SilentText(street));
                builder.CloseElement();
            }

            foreach (StructuralAction action in street.Actions)
            {
                string player = action.Action.Player;
                builder.OpenElement(38, "div");
                // A hero row gets "hs-row hs-hero"; any other row gets "hs-row " with a trailing
                // space.
                builder.AddAttribute(39, "class", "hs-row " + (IsHero(player) ? "hs-hero" : ""));
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "hs-who");
                builder.AddContent(42, PromptSafeName.Of(player));
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "hs-pos");
                builder.AddContent(45, PositionOf(player));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(46, Spacer);
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "hs-act");
                builder.AddContent(49, ActionText(action));
                builder.CloseElement();
                builder.AddMarkupContent(50, Spacer);
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "hs-after");
                // A null or zero amount (a fold or check, for example) leaves the hs-after span
                // empty; otherwise it shows the pot after the action in big blinds.
                builder.AddContent(53, action.Action.Amount > 0m ? Bb(action.PotAfter) : "");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The outcome block is skipped when all three showdown collections are empty.
        if (HasOutcome)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "hs-street hs-outcome");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "hs-street-head");
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "hs-street-name");
            builder.AddContent(60, L["ia.hand.outcome"]);
            builder.CloseElement();
            builder.CloseElement();

            foreach (var (nick, shown) in Hand.Showdown.Cards)
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "hs-row " + (IsHero(nick) ? "hs-hero" : ""));
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "hs-who");
                builder.AddContent(65, PromptSafeName.Of(nick));
                builder.OpenElement(66, "span");
                builder.AddAttribute(67, "class", "hs-pos");
                builder.AddContent(68, PositionOf(nick));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(69, Spacer);
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "hs-act");
                builder.AddContent(72, L["ia.hand.shows"]);
                builder.AddContent(73, " ");
                builder.OpenElement(74, "span");
                builder.AddAttribute(75, "class", "hs-cards");
                foreach (string card in shown)
                {
                    builder.AddContent(76, Card(card));
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(77, EmptyAfter);
                builder.CloseElement();
            }

            foreach (string nick in Hand.Showdown.Mucked)
            {
                // A mucked nick with no entry in MuckedCards gets null here, and the row then
                // shows only the muck wording.
                IReadOnlyList<string>? mucked = Hand.Showdown.MuckedCards.GetValueOrDefault(nick);
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "hs-row " + (IsHero(nick) ? "hs-hero" : ""));
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "hs-who");
                builder.AddContent(82, PromptSafeName.Of(nick));
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "hs-pos");
                builder.AddContent(85, PositionOf(nick));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(86, Spacer);
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "hs-act");
                builder.AddContent(89, L["ia.hand.mucks"]);
                // Cards are listed only when at least two are known; null, empty or single-card
                // lists show the wording alone.
                if (mucked is { Count: >= 2 })
                {
                    builder.OpenElement(90, "span");
                    builder.AddAttribute(91, "class", "hs-cards hs-dim");
                    foreach (string card in mucked)
                    {
                        builder.AddContent(92, Card(card));
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(93, EmptyAfter);
                builder.CloseElement();
            }

            foreach (Winner winner in Hand.Showdown.Winners)
            {
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "hs-row hs-win " + (IsHero(winner.Player) ? "hs-hero" : ""));
                builder.OpenElement(96, "span");
                builder.AddAttribute(97, "class", "hs-who");
                builder.AddContent(98, PromptSafeName.Of(winner.Player));
                builder.OpenElement(99, "span");
                builder.AddAttribute(100, "class", "hs-pos");
                builder.AddContent(101, PositionOf(winner.Player));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(102, Spacer);
                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "hs-act");
                // The win amount is formatted in big blinds, in the same way as the pots.
                builder.AddContent(105, string.Format(L["ia.hand.wins"], Bb(winner.Amount)));
                builder.CloseElement();
                builder.AddMarkupContent(106, EmptyAfter);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The hero's dealt cards, or none when the hero has no seat.</summary>
    private IReadOnlyList<string> HoleCards =>
        Hand.Seats.FirstOrDefault(s => s.Name == Hand.Hero)?.CardsDealt ?? Array.Empty<string>();

    /// <summary>The hero's position, empty when the hero has no seat.</summary>
    private string HeroPosition => PositionOf(Hand.Hero);

    /// <summary>Whether the hand has anything for the outcome section: shown cards, mucked hands or
    /// winners.</summary>
    private bool HasOutcome =>
        Hand.Showdown.Cards.Count > 0 || Hand.Showdown.Mucked.Count > 0 || Hand.Showdown.Winners.Count > 0;

    /// <summary>Whether the nick is the hero's, whose rows are highlighted.</summary>
    private bool IsHero(string nick) => string.Equals(nick, Hand.Hero, StringComparison.Ordinal);

    /// <summary>The position of a nick at the hand, or empty when no seat carries that nick.</summary>
    private string PositionOf(string nick)
    {
        // Names are compared with ==, which is ordinal like IsHero; when several seats share a
        // nick, the first one decides.
        Seat? seat = Hand.Seats.FirstOrDefault(s => s.Name == nick);
        return seat is null ? "" : PositionName.Of(seat.Position);
    }

    private static bool IsPreflop(string street) =>
        string.Equals(street, "PREFLOP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lowercases the street to build its localization key, e.g. "FLOP" becomes
    /// "ia.hand.street.flop".
    /// </summary>
    private static string StreetKey(string street) => "ia.hand.street." + street.ToLowerInvariant();

    /// <summary>The board cards visible on the given street; empty preflop or when the flop is not
    /// complete.</summary>
    private IReadOnlyList<string> BoardUpTo(string street)
    {
        IReadOnlyList<string>? flop = Hand.Board.Flop;
        // A flop that is missing or not exactly three cards empties the board on every street,
        // including the turn and river.
        if (flop is not { Count: 3 })
        {
            return Array.Empty<string>();
        }
        if (IsPreflop(street))
        {
            return Array.Empty<string>();
        }
        // Street names are matched case-insensitively; a street that is not PREFLOP, FLOP or TURN
        // falls through to the river case.
        if (string.Equals(street, "FLOP", StringComparison.OrdinalIgnoreCase))
        {
            return flop;
        }
        string? turn = Hand.Board.Turn;
        // Without a turn card, every street after the flop shows only the three flop cards.
        if (turn is null)
        {
            return flop;
        }
        if (string.Equals(street, "TURN", StringComparison.OrdinalIgnoreCase))
        {
            return flop.Concat(new[] { turn }).ToArray();
        }
        string? river = Hand.Board.River;
        // For example, with flop Ah Kd 2c, turn 5s and no river, a RIVER street yields the four
        // cards Ah Kd 2c 5s; with a river it yields all five.
        return river is null ? flop.Concat(new[] { turn }).ToArray() : flop.Concat(new[] { turn, river }).ToArray();
    }

    private string ActionText(StructuralAction a)
    {
        // A missing amount counts as zero, which for the fallback case selects the bare all-in
        // wording.
        decimal amount = a.Action.Amount ?? 0m;
        // Raises show CommittedAfter, the player's total after the raise, instead of the
        // increment; any ActionType not listed here is worded as an all-in.
        return a.Action.Action switch
        {
            ActionType.Fold => L["ia.hand.act.fold"],
            ActionType.Check => L["ia.hand.act.check"],
            ActionType.Post => string.Format(L["ia.hand.act.blind"], Bb(amount)),
            ActionType.Call => string.Format(L["ia.hand.act.call"], Bb(amount)),
            ActionType.Bet => string.Format(L["ia.hand.act.bet"], Bb(amount)),
            ActionType.Raise => string.Format(L["ia.hand.act.raise"], Bb(a.CommittedAfter)),
            _ => amount > 0 ? string.Format(L["ia.hand.act.allin"], Bb(amount)) : L["ia.hand.act.allin_bare"]
        };
    }

    private string SilentText(StructuralStreet street)
    {
        // With no players all-in, the note just says there was no action.
        if (street.SilentAllIn.Count == 0)
        {
            return L["ia.hand.no_action"];
        }
        string names = string.Join(", ", street.SilentAllIn.Select(f => PromptSafeName.Of(f.Player)));
        // The names are joined with ", " (e.g. "A, B"), and the street shown is the one from the
        // first entry in the list.
        return string.Format(L["ia.hand.all_in_since"], names, street.SilentAllIn[0].Street);
    }

    /// <summary>An amount in big blinds.</summary>
    private string Bb(decimal amount) => (amount / Facts.Bb).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "bb";

    /// <summary>A card as rank and suit symbol, red for diamonds and hearts.</summary>
    private RenderFragment Card(string card) => builder =>
    {
        // Cards are read as rank followed by a one-character suit; this fragment has its own
        // sequence numbers, independent of the outer builder.
        bool red = IsRed(card);
        builder.OpenElement(107, "span");
        builder.AddAttribute(108, "class", "hs-card " + (red ? "r" : ""));
        builder.OpenElement(109, "span");
        builder.AddAttribute(110, "class", "hs-rank");
        builder.AddContent(111, RankOf(card));
        builder.CloseElement();
        builder.OpenElement(112, "span");
        builder.AddAttribute(113, "class", "hs-suit");
        builder.AddContent(114, Suit(card));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Red when the last character is d or h, in either case; an empty string is not red.
    /// </summary>
    private static bool IsRed(string card) => card.Length > 0 && char.ToLowerInvariant(card[^1]) is 'd' or 'h';

    /// <summary>
    /// "Td" gives "10" and "qh" gives "Q"; a string shorter than two characters is returned as it
    /// is.
    /// </summary>
    private static string RankOf(string card) => card.Length >= 2
        ? card[..^1].Equals("T", StringComparison.OrdinalIgnoreCase) ? "10" : card[..^1].ToUpperInvariant()
        : card;

    /// <summary>
    /// The suit letter is mapped to a symbol without regard to case; an unknown last character is
    /// shown as it is, and an empty card gives an empty suit.
    /// </summary>
    private static string Suit(string card) => card.Length == 0
        ? ""
        : char.ToLowerInvariant(card[^1]) switch
        {
            's' => "♠",
            'h' => "♥",
            'd' => "♦",
            'c' => "♣",
            _ => card[^1].ToString()
        };
}
