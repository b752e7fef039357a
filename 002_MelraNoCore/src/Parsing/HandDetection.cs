using MelraNo.Core.Hands;

namespace MelraNo.Core.Parsing;

/// <summary>Quel che si è trovato in un testo: con <see cref="HandDetectionStatus.Single"/> la mano, il suo blocco e il parser.</summary>
public sealed record HandDetection(HandDetectionStatus Status, int Count, HandModel? Model = null, string? Block = null, IHandHistoryParser? Parser = null)
{
    public static HandDetection Invalid { get; } = new(HandDetectionStatus.Invalid, 0);
}
