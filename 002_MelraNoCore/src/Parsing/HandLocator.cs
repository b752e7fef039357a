using MelraNo.Core.Hands;

namespace MelraNo.Core.Parsing;

/// <summary>Trova in un file di hand history la mano con un dato numero.</summary>
public static class HandLocator
{
    public static (HandModel Model, string RawBlock)? Locate(IHandHistoryParser parser, string text, string gameNo)
    {
        foreach (var block in parser.SplitHands(text))
            if (parser.HandIdInFragment(block) == gameNo && parser.BuildModel(block) is { } model && model.HandId == gameNo)
                return (model, block);
        return null;
    }
}
