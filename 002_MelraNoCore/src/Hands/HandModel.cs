using System.Text.Json.Serialization;

namespace MelraNo.Core.Hands;

/// <summary>
/// Lo Hand Model di V0: la mano espressa in forma strutturata, la forma in cui passa
/// la pipeline. Spogliata di quel che è identità della piattaforma o peso dell'evento:
/// la rappresentazione espansa di una mano ha una forma sola, e in quella comanda il
/// linguaggio del dominio, non quello del poker.
/// <para>
/// Le proprietà a forma di ID hanno nome <c>seat</c> nel wire ma <c>Number</c> qui.
/// </para>
/// <para>
/// Le azioni ai vari street sono voci di <see cref="StreetActions"/>, non un dizionario
/// con chiave per street: un valore di dizionario è per costruzione annullabile —
/// l'annullabilità del chiamante scompariva nel tipo.
/// </para>
/// </summary>
public sealed record HandModel
{
    /// <summary>Identificativo nativo stabile.</summary>
    public required string HandId { get; init; }

    /// <summary>La piattaforma sorgente.</summary>
    public required string PlatformCode { get; init; }

    /// <summary>La data con il fuso preservato.</summary>
    public required DateTime Date { get; init; }

    /// <summary>Il tavolo, da solo e non nel blocco linguaggio.</summary>
    public required string TableName { get; init; }

    /// <summary>
    /// La modalità del tavolo (<c>cash</c> in V0): un tavolo MTT non è un cash
    /// game, e il resto del blocco linguaggio lo presuppone. <c>null</c> quando il tavolo
    /// non la dichiara: l'ignoto resta riconoscibile, mai un default silenzioso verso il
    /// CG.
    /// </summary>
    public required GameType? GameType { get; init; }

    /// <summary>
    /// Il gioco che ha mosso ogni carta della mano, come il protocollo lo dichiara in
    /// <c>stake</c>: <see cref="PokerGame.Nlhe"/> per un NLHE No Limit in due hole card.
    /// <c>null</c> se il tavolo non lo dichiara o lo dichiara fuori dalla V0 — la
    /// pipeline non chiude un hold'em ignoto, e una variante che il protocollo non
    /// conosce non si codifica come se fosse NLHE.
    /// </summary>
    public PokerGame? Game { get; init; }

    /// <summary>
    /// La valuta del tavolo, quel che il protocollo mette in <c>stake</c> con il taglio
    /// decomposto: il simbolo qui, il taglio numerico in <see cref="Bb"/>.
    /// <c>null</c> se il tavolo non la porta, o la porta in un formato che non si
    /// decompone.
    /// </summary>
    public Currency? Currency { get; init; }

    /// <summary>
    /// Il grande cieco del tavolo, come il tavolo lo dichiara.
    /// </summary>
    public required decimal Bb { get; init; }

    /// <summary>
    /// Quanti posti il tavolo ha, quelli <em>verificati</em>. <c>null</c> quando il
    /// tavolo non li dichiara: l'ignoto non si ripara senza un'ipotesi esplicita.
    /// </summary>
    public required int? MaxPlayers { get; init; }

    /// <summary>
    /// La specializzazione del gioco, <see cref="GameType"/> e <see cref="Game"/>
    /// presi insieme con <see cref="MaxPlayers"/> e verificati contro i posti occupati.
    /// Derivato: non è mai stato una proprietà del JSON. <c>null</c> quando il tavolo
    /// non dichiara il gioco, la modalità o i posti: nessuna specializzazione, e da qui
    /// nessuna chiusura.
    /// </summary>
    [JsonIgnore]
    public HandFormat? Format =>
        HandFormat.FromEvidence(Game, GameType, MaxPlayers, Seats.Count);

    /// <summary>
    /// L'eroe, sempre nel formato del protocollo.
    /// </summary>
    public required string Hero { get; init; }

    /// <summary>
    /// I posti con la posizione ricalcolata.
    /// </summary>
    public required IReadOnlyList<Seat> Seats { get; init; }

    /// <summary>
    /// Le azioni, giro per giro, nell'ordine in cui sono state giocate, nella forma
    /// normalizzata del dominio — mai la sintassi del protocollo.
    /// </summary>
    public required StreetActions Actions { get; init; }

    /// <summary>
    /// Il board per street, dove il giro è arrivato tanto lontano.
    /// </summary>
    public required Board Board { get; init; }

    /// <summary>
    /// Lo showdown. <c>null</c> se nessuno ha scoperto: si vuole distinguere il muck
    /// dal non sapere.
    /// </summary>
    public required Showdown? Showdown { get; init; }

    /// <summary>Tutto derivato dai passi precedenti.</summary>
    public required Derived Derived { get; init; }
}

/// <summary>
/// Un posto del tavolo nella forma del dominio: il seat nella terminologia fissata,
/// la posizione un'etichetta sola.
/// </summary>
public sealed record Seat
{
    /// <summary>Il numero di posto sul tavolo.</summary>
    [JsonPropertyName("seat")]
    public required int Number { get; init; }

    /// <summary>
    /// Name is required, and it is kept separately from Number, which is the seat's identity on the
    /// wire.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>La posizione al tavolo.</summary>
    public required TablePosition Position { get; init; }

    /// <summary>Lo stack all'inizio della mano.</summary>
    public required decimal Stack { get; init; }

    /// <summary>
    /// This holds the cards as strings exactly as the record gives them. It is required, so a seat
    /// with no known cards carries a list rather than null. Whether that list is empty depends on
    /// the producer.
    /// </summary>
    public required IReadOnlyList<string> CardsDealt { get; init; }
}
