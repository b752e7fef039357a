using MelraNo.Core.Hands;

namespace MelraNo.Core.Ai;

/// <summary>A price the hero faced at one action: what was left for him to call and the pot it went into.</summary>
public sealed record HeroPrice(string Street, int ActionIndex, decimal ToCall, decimal Pot)
{
    /// <summary>The pot equity needed to call, in percent: <c>toCall / (pot + toCall)</c>.</summary>
    public decimal RequiredEquityPct => Pot + ToCall <= 0 ? 0 : (ToCall / (Pot + ToCall)) * 100;
}

/// <summary>
/// What the engine has computed about a hand before any model is asked anything: the pot as it stood
/// when each action was taken, the price each decision of the hero's faced, who went all-in and on
/// which street, who posted a dead blind, and who was still to act after each action.
/// </summary>
public sealed class AnalysisStructuralFacts
{
    /// <summary>The hand the facts were built from.</summary>
    private readonly HandModel hand;

    /// <summary>
    /// This is filled lazily on first read and reused after that.
    /// </summary>
    private IReadOnlyList<HeroPrice> heroPrices;

    private AnalysisStructuralFacts(
        HandModel hand,
        IReadOnlyList<StructuralStreet> streets,
        IReadOnlyDictionary<string, string> allInSince,
        IReadOnlySet<string> deadBlindPosters)
    {
        this.hand = hand;
        Streets = streets;
        AllInSince = allInSince;
        DeadBlindPosters = deadBlindPosters;
    }

    /// <summary>Every street of the hand, in order.</summary>
    public IReadOnlyList<StructuralStreet> Streets { get; }

    /// <summary>
    /// Every player recorded all-in, keyed by name (ordinal), valued with the lowercased name of the
    /// street on which he went all-in. A player is all-in once what he has put in reaches his stack.
    /// </summary>
    public IReadOnlyDictionary<string, string> AllInSince { get; }

    /// <summary>
    /// The seats that posted preflop from a position other than the small or big blind: dead blinds.
    /// Posting one is not an open.
    /// </summary>
    public IReadOnlySet<string> DeadBlindPosters { get; }

    /// <summary>Hand reference carried verbatim.</summary>
    public string HandId => hand.HandId;

    /// <summary>The hero.</summary>
    public string Hero => hand.Hero;

    /// <summary>
    /// The street a recommendation concerns when no tag decides one: PREFLOP when the hero's decisions
    /// were all preflop, <c>null</c> otherwise.
    /// </summary>
    public string UntaggedStreet => HeroDecisions.OnlyPreflop(hand) ? "PREFLOP" : null;

    /// <summary>The big blind; 1 where none was recorded.</summary>
    public decimal Bb => hand.Bb > 0 ? hand.Bb : 1;

    /// <summary>The hero's position, when the hand records a table around him.</summary>
    public TablePosition? HeroPosition => PositionOfPlayer(hand.Hero);

    /// <summary>
    /// Every opponent at the table under his prompt-safe name, in seat order.
    /// </summary>
    public IEnumerable<string> OpponentNamesAsWritten => hand.Seats.Where(s => s.Name != hand.Hero).Select(s => PromptSafeName.Of(s.Name));

    /// <summary>The stack recorded for a player's seat; 0 when no seat has his name.</summary>
    public decimal StackOf(string player) => hand.Seats.FirstOrDefault(s => s.Name == player)?.Stack ?? 0;

    /// <summary>The street by name, case-insensitively. Null when that street is not bundled.</summary>
    public StructuralStreet For(string street) => street != null
        ? Streets.FirstOrDefault(s => string.Equals(s.Street, street, StringComparison.OrdinalIgnoreCase))
        : null;

    /// <summary>
    /// The prices the hero faced, in the order he faced them: one entry per fold or call of his at
    /// which something was left for him to call.
    /// </summary>
    public IReadOnlyList<HeroPrice> HeroPrices => heroPrices ??= ComputeHeroPrices();

    /// <summary>The hero's prices on one street, in the order he faced them.</summary>
    public IReadOnlyList<HeroPrice> PricesOn(string street) =>
        street != null
            ? [.. HeroPrices.Where(p => string.Equals(p.Street, street, StringComparison.OrdinalIgnoreCase))]
            : [];

    /// <summary>
    /// Walks every street once, in order, and records at each fold or call of the hero's what was left
    /// for him to call: the street's highest commitment less what he had put in on the street, capped
    /// by what he still had behind.
    /// </summary>
    private IReadOnlyList<HeroPrice> ComputeHeroPrices()
    {
        var heroStack = StackOf(Hero);
        var prices = new List<HeroPrice>();
        decimal committedOnTable = 0;
        foreach (var s in Streets)
        {
            // Each street's commitments start from zero, while committedOnTable runs across the
            // whole hand to measure what is still behind.
            decimal committedOnStreet = 0;
            for (var i = 0; i < s.Actions.Count; i++)
            {
                var a = s.Actions[i];
                if (a.Action.Player != Hero)
                    continue;
                if (a.Action.Action is ActionType.Fold or ActionType.Call)
                {
                    // The price is what the street's highest commitment asks of him, capped by
                    // what remains of his stack. Example: facing 100 with 20 in on the street but
                    // only 50 left behind, the price is min(80, 50) = 50.
                    var toCall = Math.Min(a.MaxCommittedBefore - committedOnStreet, heroStack - committedOnTable);
                    // A fold or call with nothing left to call, such as a check-behind or an
                    // all-in stack, records no price.
                    if (toCall > 0)
                        prices.Add(new HeroPrice(s.Street, i, toCall, a.PotBefore));
                }
                // Every action of the hero's counts toward what he has put in, not just folds and
                // calls, so the later prices on this street and the cap stay right.
                var amount = a.Action.Amount ?? 0;
                committedOnStreet += amount;
                committedOnTable += amount;
            }
        }
        return prices;
    }

    /// <summary>The table position of a player, by the name the hand uses or his prompt-safe name.
    /// Accepts a written position too. Null where neither gives one.</summary>
    public TablePosition? PositionOf(string nameOrPosition)
    {
        var byName = PositionOfPlayer(nameOrPosition);
        return byName != null ? byName : PositionName.TryParse(nameOrPosition, out var p) ? p : null;
    }

    /// <summary>
    /// The position of the named player in this hand, matched case-insensitively on his name or his
    /// prompt-safe name.
    /// </summary>
    private TablePosition? PositionOfPlayer(string nick) =>
        hand.Seats.FirstOrDefault(s =>
            string.Equals(s.Name, nick, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(PromptSafeName.Of(s.Name), nick, StringComparison.OrdinalIgnoreCase))?.Position;

    /// <summary>
    /// The position's ordinal in postflop action order: positions from 7 on act first, every other
    /// position moves two places later.
    /// </summary>
    public static int PostflopOrder(TablePosition p) => (int)p < 7 ? (int)p + 2 : (int)p - 7;

    /// <summary>
    /// Walks the hand once and reads off, per street, every action with the pot and commitments it was
    /// taken into, who was still to act after it, and who had gone all-in.
    /// </summary>
    public static AnalysisStructuralFacts Build(HandModel hand)
    {
        var dead = DeadBlinds(hand);
        var turn = new TurnWalk(hand);

        var streets = new List<StructuralStreet>();
        decimal pot = 0;
        var heroFolded = false;
        var folded = new HashSet<string>(StringComparer.Ordinal);
        // Postflop streets count as played only when the board reached them; a missing flop marks
        // every later street as not reached.
        var boardAtHand = hand.Board.Flop is { Count: 3 };
        foreach (var (name, postflop, actions) in new (string, bool, IReadOnlyList<HandAction>)[]
        {
            ("PREFLOP", true, hand.Actions.Preflop),
            ("FLOP", boardAtHand, hand.Actions.Flop),
            ("TURN", boardAtHand && hand.Board.Turn != null, hand.Actions.Turn),
            ("RIVER", boardAtHand && hand.Board.Turn != null && hand.Board.River != null, hand.Actions.River),
        })
        {
            var preflop = name == "PREFLOP";
            // BuildStreet and TurnWalk.Street see the same actions, and order.Order is parallel to
            // acts by index, which the loop below relies on.
            var acts = BuildStreet(hand, actions, dead, preflop, ref pot, out var foldedHere);
            var order = turn.Street(name, actions, preflop, folded);
            for (var i = 0; i < acts.Count; i++)
                acts[i] = acts[i] with { ToActAfter = order.Order[i] };
            streets.Add(new StructuralStreet(name, postflop, acts, PotAtStart(acts, pot), !heroFolded, order.AfterHero,
                postflop && actions.Count == 0 ? SilentAllIn(hand, folded, turn.AllInSince) : []));
            // Folds are applied only after the street is built, so that this street's inHand and
            // canAct still include the players who fold on it.
            foreach (var p in foldedHere)
            { folded.Add(p); if (p == hand.Hero) heroFolded = true; }
        }
        return new AnalysisStructuralFacts(hand, streets, turn.AllInSince, dead);
    }

    /// <summary>
    /// The pot at the start of a street: the pot its first action was taken into, or the running pot
    /// for a street with no actions.
    /// </summary>
    private static decimal PotAtStart(IReadOnlyList<StructuralAction> actions, decimal potNow)
        => actions.Count != 0 ? actions[0].PotBefore : potNow;

    private static List<StructuralAction> BuildStreet(
        HandModel hand, IReadOnlyList<HandAction> actions, IReadOnlySet<string> dead, bool preflop,
        ref decimal pot, out List<string> foldedHere)
    {
        var acts = new List<StructuralAction>(actions.Count);
        foldedHere = [];
        var contributed = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Preflop starts at 1 because the big blind already counts as the first bet; a later raise
        // is then number 2.
        var raiseNumber = preflop ? 1 : 0;
        var openingSize = hand.Bb > 0 ? hand.Bb : 1m;

        for (var j = 0; j < actions.Count; j++)
        {
            var a = actions[j];
            var potBefore = pot;
            // This is the highest anyone has put in on the street before this action, which makes
            // it the amount to match.
            var maxCommittedBefore = contributed.Count == 0 ? 0 : contributed.Values.Max();
            var amount = a.Amount ?? 0;
            // A raise has to add at least the last raise's size; before any raise that size is the
            // big blind. Example: with 2 already faced and a big blind of 1, the minimum raise
            // reaches 3.
            var toCallAfterOpen = maxCommittedBefore + openingSize;

            if (amount > 0)
                contributed[a.Player] = contributed.GetValueOrDefault(a.Player) + amount;
            pot += amount;

            var committedAfter = contributed.GetValueOrDefault(a.Player);
            // Posts never count as raises, so a dead blind larger than the others does not bump
            // raiseNumber.
            var setsANewHigh = a.Action != ActionType.Post && committedAfter > maxCommittedBefore;
            if (setsANewHigh)
            {
                raiseNumber++;
                // The next minimum raise is the size of this raise. Example: raising from 2 to 6
                // makes the following minimum 6 + 4 = 10.
                openingSize = committedAfter - maxCommittedBefore;
            }

            acts.Add(new StructuralAction(a, raiseNumber, setsANewHigh, j == actions.Count - 1,
                potBefore, pot, maxCommittedBefore, committedAfter, toCallAfterOpen, !dead.Contains(a.Player)));
            if (a.Action == ActionType.Fold) foldedHere.Add(a.Player);
        }
        return acts;
    }

    /// <summary>
    /// Everyone who posted preflop from a seat other than the small or big blind: a dead blind.
    /// </summary>
    private static HashSet<string> DeadBlinds(HandModel hand)
    {
        var dead = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in hand.Actions.Preflop)
            if (a.Action == ActionType.Post
                && hand.Seats.FirstOrDefault(s => s.Name == a.Player)?.Position is { } pos
                && pos is not (TablePosition.SB or TablePosition.BB))
                dead.Add(a.Player);
        return dead;
    }

    /// <summary>
    /// Every seat still in the hand that is recorded all-in, with the street on which it went all-in.
    /// </summary>
    private static List<AllInSince> SilentAllIn(
        HandModel hand, IReadOnlySet<string> folded, IReadOnlyDictionary<string, string> allIn)
        => hand.Seats
            .Where(s => !folded.Contains(s.Name) && allIn.ContainsKey(s.Name))
            .Select(s => new AllInSince(s.Name, allIn[s.Name]))
            .ToList();

    /// <summary>
    /// One walk of the hand, street by street: what each player has put in, who has gone all-in and
    /// since which street, and who is still to act after each action.
    /// </summary>
    private sealed class TurnWalk
    {
        private HandModel hand;
        private readonly Dictionary<string, Seat> seats;
        private readonly Dictionary<string, decimal> paid;
        private readonly Dictionary<string, string> allInSince;

        public TurnWalk(HandModel hand)
        {
            this.hand = hand;
            // When a name appears on more than one seat, the first seat is used.
            seats = hand.Seats.GroupBy(s => s.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            paid = new Dictionary<string, decimal>(StringComparer.Ordinal);
            allInSince = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IReadOnlyDictionary<string, string> AllInSince => allInSince;

        /// <summary>
        /// Records this street's actions and returns, parallel by index, who was still to act after
        /// each action while betting stayed open, together with the players left to act after the hero.
        /// </summary>
        public (IReadOnlyList<string>[] Order, IReadOnlyList<string> AfterHero) Street(
            string name, IReadOnlyList<HandAction> actions, bool preflop, IReadOnlySet<string> folded)
        {
            var inHand = seats.Keys.Where(IsNotFolded).ToHashSet(StringComparer.Ordinal);
            var canAct = inHand.Where(IsNotAllIn).ToHashSet(StringComparer.Ordinal);
            var needs = new HashSet<string>(canAct, StringComparer.Ordinal);
            var committed = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var order = new IReadOnlyList<string>[actions.Count];
            IReadOnlyList<string> afterHero = null;
            var started = false;

            bool bettingStillOpen = true;
            int lastActed = -1;                        // the order of the last seat that acted in turn

            // Preflop uses the raw position order, while postflop shifts the blinds to act first
            // through PostflopOrder.
            int SeatOrder(string p) => preflop ? (int)seats[p].Position : PostflopOrder(seats[p].Position);
            int SeatNumber(string p) => seats[p].Number;

            bool IsNotFolded(string n) => !folded.Contains(n);

            bool IsNotAllIn(string n) => !allInSince.ContainsKey(n);

            // Seats after the last one that acted in turn come first, then the table wraps around;
            // ties on the same order are broken by seat number.
            IReadOnlyList<string> PlayersToActFrom(int from) =>
            [
                .. needs
                    .OrderBy(n => SeatOrder(n) <= from ? 1 : 0)
                    .ThenBy(SeatOrder)
                    .ThenBy(SeatNumber)
            ];

            void CaptureAfterHero()
            {
                // Only the first capture counts. Preflop it happens at the first voluntary action,
                // and postflop before any action.
                if (started) return;
                started = true;
                if (!canAct.Contains(hand.Hero) || inHand.Count < 2) return;
                var hero = SeatOrder(hand.Hero);
                afterHero =
                [
                    .. needs
                        .Where(n => SeatOrder(n) > hero)
                        .OrderBy(SeatOrder)
                        .ThenBy(SeatNumber)
                ];
            }

            if (!preflop)
                CaptureAfterHero();

            for (var i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                bool voluntary = a.Action != ActionType.Post;
                // An action is in turn only when its player is the first of those still needing to
                // act, counted from the last seat that acted in turn.
                bool inTurn = PlayersToActFrom(lastActed) is [var next, ..] && next == a.Player;

                if (voluntary && (inTurn || a.Action != ActionType.Fold))
                    CaptureAfterHero();

                // A player without a seat takes no part; anything but a fold from him closes the order.
                if (!seats.TryGetValue(a.Player, out var seat))
                {
                    if (a.Action != ActionType.Fold)
                        bettingStillOpen = false;
                    if (bettingStillOpen)
                        order[i] = PlayersToActFrom(lastActed);
                    continue;
                }

                // A voluntary action from someone who owes no action means the recorded order no
                // longer follows the rules, so order tracking stops for the rest of the street.
                if (voluntary && !needs.Contains(a.Player))
                    bettingStillOpen = false;
                if (voluntary && bettingStillOpen && inTurn)
                {
                    lastActed = SeatOrder(a.Player);
                }

                var put = a.Amount ?? 0;
                paid[a.Player] = paid.GetValueOrDefault(a.Player) + put;
                committed[a.Player] = committed.GetValueOrDefault(a.Player) + put;
                // The stack is compared with what he has paid over the whole hand, not just this
                // street, and a stack of zero or less is never treated as all-in.
                if (!allInSince.ContainsKey(a.Player) && seat.Stack > 0 && paid[a.Player] >= seat.Stack)
                { allInSince[a.Player] = name.ToLowerInvariant(); canAct.Remove(a.Player); }

                switch (a.Action)
                {
                    case ActionType.Fold:
                        inHand.Remove(a.Player); canAct.Remove(a.Player); needs.Remove(a.Player);
                        break;
                    case ActionType.Check:
                    case ActionType.Call:
                        needs.Remove(a.Player);
                        break;
                    case ActionType.Bet:
                    case ActionType.Raise:
                        // Everyone else who can still act has to answer a bet or raise.
                        needs = new HashSet<string>(canAct.Where(n => n != a.Player), StringComparer.Ordinal);
                        break;
                    case ActionType.AllIn:
                        // An explicit all-in ends order tracking for the street, since whether it
                        // reopens the betting is not worked out here.
                        bettingStillOpen = false;
                        break;
                }
                // This drops anyone who went all-in on this action from those still owed an
                // action.
                needs.IntersectWith(canAct);
                if (inHand.Count <= 1)
                {
                    needs.Clear();
                }
                else if (canAct.Count <= 1)
                {
                    // At most one player can still act: whoever has matched the most put in has nothing left to answer.
                    var max = committed.Values.Max();
                    // Once at most one player can act, only players behind the top commitment
                    // still have something to answer.
                    needs.RemoveWhere(n => committed.GetValueOrDefault(n) >= max);
                }
                if (!bettingStillOpen) continue;
                order[i] = PlayersToActFrom(lastActed);
            }

            CaptureAfterHero();
            return (order, afterHero);
        }
    }
}
