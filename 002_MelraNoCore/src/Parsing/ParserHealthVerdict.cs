namespace MelraNo.Core.Parsing;

/// <summary>Quanto bene i parser hanno letto un import, dal migliore al peggiore.</summary>
public enum ParserHealthVerdict
{
    Healthy, Degraded, Critical
}
