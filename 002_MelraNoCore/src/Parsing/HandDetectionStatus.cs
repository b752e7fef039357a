namespace MelraNo.Core.Parsing;

/// <summary>Esito del riconoscimento di un testo incollato: nessuna mano leggibile, una, o più di una.</summary>
public enum HandDetectionStatus
{
    Invalid, Single, Multiple
}
