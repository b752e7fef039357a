using MelraNo.Core.Hands;

namespace MelraNo.Core.Parsing;

/// <summary>Un parser di hand history di una piattaforma: riconosce, divide e legge i file del suo client.</summary>
public interface IHandHistoryParser
{
    string Code { get; }
    string Label { get; }
    bool Enabled { get; }
    IReadOnlyList<HhLocationHint> HhLocationHints { get; }
    IReadOnlyList<string> HhFileExtensions { get; }
    string? HandIdInFragment(string text);
    HandModel BuildModel(string rawBlock);
    IReadOnlyList<string> SplitHands(string fileText);
    bool IsExcludedBlock(string block);
    bool RecognizesText(string text);
    bool ContainsBrandMarker(string text);
    bool IsHhFileName(string fileName);
    bool IsEmptyOwnFile(string text);
    bool IsAnonymousBlock(string block);
    bool IsUnsupportedVariantBlock(string block);
    TableRef? MatchTableWindow(WindowInfo window);
    int SeatSlot(int seatNumber, int maxPlayers);
}
