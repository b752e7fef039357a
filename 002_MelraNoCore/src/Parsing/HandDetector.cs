/*
 * Picks the first enabled parser that recognizes the text, drops its excluded blocks, and builds a
 * model only when exactly one block remains.
 */
namespace MelraNo.Core.Parsing;

/// <summary>Riconosce in un testo incollato una sola mano importabile.</summary>
public static class HandDetector
{
    public static HandDetection Detect(HandParserRegistry registry, string text)
    {
        var parser = registry.RecognizeText(text);
        if (parser is null) return HandDetection.Invalid;
        var blocks = parser.SplitHands(text).Where(b => !parser.IsExcludedBlock(b)).ToList();
        // Several blocks report only their count, and no model is built for any of them.
        if (blocks.Count > 1) return new HandDetection(HandDetectionStatus.Multiple, blocks.Count);
        // Zero blocks, or one block that fails to build, both end as Invalid.
        var model = blocks.Count == 1 ? parser.BuildModel(blocks[0]) : null;
        return model is null ? HandDetection.Invalid : new HandDetection(HandDetectionStatus.Single, 1, model, blocks[0], parser);
    }
}
