using MelraNo.Core.Ai;

namespace MelraNo.Ui.Services;

/// <summary>
/// One analysis asked of the AI: the label shown in the chat, how the hand is given (pasted text or
/// hand id) and the text itself. A new instance is a new request (the result view compares references).
/// </summary>
public sealed class AiRequest(string label, AiRequestKind kind, string payload, bool promptOnly = false, string? origin = null)
{
    public string Label { get; } = label;
    public AiRequestKind Kind { get; } = kind;
    public string Payload { get; } = payload;
    public AnalysisDepth Depth { get; } = AnalysisSelection.Offered;
    /// <summary>Only the composed prompt is asked for (dev/admin tool), no analysis and no charge.</summary>
    public bool PromptOnly { get; } = promptOnly;
    /// <summary>Where the request started, kept with a pending analysis.</summary>
    public string? Origin { get; } = origin;
}
