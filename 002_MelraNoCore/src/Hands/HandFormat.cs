using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace MelraNo.Core.Hands;

/// <summary>
/// La specializzazione del gioco: limite e variante non sono un terzo asse,
/// sono inclusi nel codice del gioco. <paramref name="Game"/> e <paramref name="Type"/>
/// governano come il motore chiude il piatto e sono quelli che contano; la
/// <see cref="Label"/> (<c>cash.nlhe.9</c>) è una decorazione derivata, buona per una
/// chiave di raggruppamento ma non per una portability key: chi volesse
/// alimentare un downstream esterno una chiave libera di capacità deve partire da
/// <see cref="Game"/> e <see cref="Type"/>, non dalla sola etichetta.
/// <para>
/// L'etichetta si legge <c>type.game.N</c>: il limite non ha un token proprio, esce
/// già dallo <c>stake</c> su cui la mano cade e dice da solo se c'è un ante. Un
/// eventuale disallineamento fra etichetta e valuta non è un card-conflict: il CG
/// ipotizza la valuta come inferita, non come dichiarata, e vale nel
/// registro ipotesi.
/// </para>
/// </summary>
public sealed record HandFormat
{
    /// <summary>
    /// Il formato minimo del motore è heads-up: NLHE heads-up è il formato
    /// su cui si costruisce la pipeline NLHE, la stessa chiusura dei seat in due giri
    /// di blind è quella di ogni tavolo.
    /// </summary>
    public const int MinTableSize = 2;

    /// <summary>
    /// Il limite è il plafond dimostrato dal giocatore: 10-max qui. La
    /// pipeline copre 2–10 posti; un tavolo più grande resta <c>NotDeterministic</c>
    /// fino a una specializzazione dedicata.
    /// </summary>
    public const int MaxTableSize = 10;

    /// <summary>
    /// Il <c>game</c> nell'etichetta. Oggi la pipeline chiude una mano del gioco
    /// che si chiama No-Limit Hold'em — per chiunque altro arriverà un suo valore.
    /// </summary>
    public PokerGame Game { get; }

    /// <summary>
    /// Together with Game, this is what the engine branches on. The Label is derived from these two
    /// and TableSize, never the other way round.
    /// </summary>
    public GameType Type { get; }

    /// <summary>
    /// Il limite come tavolo dichiarato e rispettato: il numero di posti
    /// è l'anchor del CG e una delle chiavi di raggruppamento, quindi dichiarato e
    /// verificato contro i seat osservati — mai un fattore scalabile.
    /// </summary>
    public int TableSize { get; }

    /// <summary>
    /// Private so that every instance comes from FromEvidence or TryParse, which both check the
    /// 2–10 range first; a Label is therefore only built from a type that has a token.
    /// </summary>
    private HandFormat(PokerGame game, GameType type, int tableSize)
    {
        // All three values are assigned exactly once. Because the record has no setters or init
        // accessors, the range checked before construction cannot be broken afterwards by a with
        // expression.
        Game = game;
        Type = type;
        // A TableSize between 2 and 10 is already guaranteed by both factories, so Label never has
        // to validate it.
        TableSize = tableSize;
    }

    /// <summary>
    /// Il formato in forma <c>type.game.N</c>: <c>cash.nlhe.9</c>. Il limite non ha
    /// più un token: esce già dallo <c>stake</c> del tavolo — chi c'è e chi no —, e
    /// un'etichetta che ripetesse quella stessa informazione lascerebbe due posti dire
    /// cose diverse del medesimo tavolo. Niente da ridefinire al prossimo limite.
    /// </summary>
    public string Label => $"{TypeToken(Type)}.{GameToken(Game)}.{TableSize.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// ToString returns the Label, so a format interpolated into logs or keys reads as cash.nlhe.9
    /// rather than as record member syntax.
    /// </summary>
    public override string ToString() => Label;

    /// <summary>
    /// Il formato del giro osservato, dalla <see cref="HandModel"/>. <c>null</c> se una
    /// parte dello <c>stake</c> manca o il tavolo eccede il massimo supportato — la mano
    /// non chiude: <c>NotDeterministic</c> con il valore, non un'etichetta inventata.
    /// </summary>
    public static HandFormat? FromEvidence(PokerGame? game, GameType? type, int? tableSize, int seated) =>
        game is { } g && type is { } t && tableSize is { } table && TypeToken(t) is not null &&
        table >= MinTableSize && table <= MaxTableSize && seated <= table
            ? new HandFormat(g, t, table)
            : null;

    /// <summary>
    /// L'etichetta letta insieme: il formato di una mano arriva come stringa
    /// <c>type.game.N</c> e la pipeline la verifica, per non portarsi dietro una stringa
    /// muta. <c>false</c> sulle etichette malformate e sulle coppie che il motore non
    /// conosce.
    /// </summary>
    public static bool TryParse(string label, [NotNullWhen(true)] out HandFormat? format)
    {
        // Every early false leaves format at null, which is what NotNullWhen(true) promises
        // callers.
        format = null;
        if (string.IsNullOrEmpty(label))
        {
            return false;
        }

        // A label with a dot too many or too few gives other than three parts and is rejected. For
        // example, cash.nlhe and cash.nlhe.9.1 both fail.
        var parts = label.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        // NumberStyles.None refuses signs and whitespace, but it still accepts leading zeros.
        // Comparing the rebuilt Label with the input rejects any non-canonical form, so
        // cash.nlhe.09 parses to 9 but fails because cash.nlhe.9 differs. Token matching is
        // case-sensitive, so CASH.nlhe.9 also fails.
        return TryType(parts[0], out var type) && TryGame(parts[1], out var game) &&
               int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var tableSize) &&
               tableSize >= MinTableSize && tableSize <= MaxTableSize &&
               new HandFormat(game, type, tableSize) is var candidate &&
               candidate.Label == label
                   ? Capture(candidate, out format)
                   : false;
    }

    /// <summary>
    /// A null token marks a type the pipeline does not support. FromEvidence refuses such a type,
    /// and TryType can never return one.
    /// </summary>
    private static string? TypeToken(GameType type) => type switch
    {
        GameType.Cash => "cash",
        _ => null
    };

    /// <summary>
    /// This throws instead of returning null, so every PokerGame value that TryGame enumerates must
    /// have a token here. Otherwise TryParse throws instead of returning false.
    /// </summary>
    private static string GameToken(PokerGame game) => game switch
    {
        PokerGame.Nlhe => "nlhe",
        _ => throw new ArgumentOutOfRangeException(nameof(game), game, "gioco senza etichetta")
    };

    /// <summary>
    /// This scans all enum values, so a new type becomes parseable as soon as TypeToken gives it a
    /// token, with no second table to keep in step.
    /// </summary>
    private static bool TryType(string token, out GameType type)
    {
        foreach (var candidate in Enum.GetValues<GameType>())
        {
            if (TypeToken(candidate) == token)
            {
                type = candidate;
                return true;
            }
        }

        // This value only satisfies the out parameter. Callers stop at the false and never read
        // it.
        type = GameType.Cash;
        return false;
    }

    private static bool TryGame(string token, out PokerGame game)
    {
        foreach (var candidate in Enum.GetValues<PokerGame>())
        {
            if (GameToken(candidate) == token)
            {
                game = candidate;
                return true;
            }
        }

        // As in TryType, this is a placeholder. It is meaningful only when the method returns
        // true.
        game = PokerGame.Nlhe;
        return false;
    }

    /// <summary>
    /// This exists so the out parameter can be assigned inside the single conditional expression in
    /// TryParse. It always returns true.
    /// </summary>
    private static bool Capture(HandFormat format, out HandFormat captured)
    {
        captured = format;
        return true;
    }
}
