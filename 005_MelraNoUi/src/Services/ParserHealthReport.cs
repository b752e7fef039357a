using MelraNo.Core.Parsing;

namespace MelraNo.Ui.Services;

/// <summary>The activity-log line for an import whose reading was not healthy.</summary>
public static class ParserHealthReport
{
    public static string Describe(ParserHealthVerdict verdict, int handsRead, int blocksUnreadable, int blocksUnrecognized, string source) =>
        $"Lettura {(verdict == ParserHealthVerdict.Critical ? "critica" : "degradata")} ({source}): {handsRead} mani lette, "
        + $"{blocksUnreadable} blocchi illeggibili, {blocksUnrecognized} non riconosciuti";
}
