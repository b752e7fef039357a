namespace MelraNo.Core.Overlay;

/// <summary>
/// Testi di stato del rettangolo inline, portati dalla lingua attiva dai chiamanti che li
/// mostrano. <c>Core</c> li riceve già tradotti.
/// </summary>
public sealed record HudTexts(
    string Hands,
    string LowSample,
    string Calibrate,
    string ExitCalibration,
    string Updating)
{
    /// <summary>Testi in italiano fissi, per i test che non hanno una lingua attiva.</summary>
    public static readonly HudTexts ForTests = new(
        Hands: "mani",
        LowSample: "campione basso",
        Calibrate: "Calibra HUD",
        ExitCalibration: "Esci",
        Updating: "statistiche in aggiornamento");
}
