namespace MelraNo.Core.Players;

/// <summary>Quanto è affidabile un campione, in ordine crescente.</summary>
public enum ReliabilityBand
{
    None, Low, Medium, High
}
