using MelraNo.Cloud.Analysis;
using MelraNo.Data;

namespace MelraNo.Ui.Services;

/// <summary>One exchange of the AI chat: the input, its label and what came back (outcome and/or prompt).</summary>
public sealed class AiInteraction
{
    public required AnalysisInput Input { get; init; }
    public string Label { get; init; } = "";
    public AnalysisApiResult? Outcome { get; init; }
    public AnalysisPrompt? Prompt { get; init; }
    public string? Origin { get; init; }
}
