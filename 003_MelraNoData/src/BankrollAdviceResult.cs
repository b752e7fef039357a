using MelraNo.Core.Hands;
using MelraNo.Core.Localization;

namespace MelraNo.Data;

/// One NL's advice row: <c>Nl</c>/<c>Buyin</c> identify the rung;
/// <c>Advice</c> is the resolved advice line; <c>SkillScore</c>/<c>SkillBandCode</c>
/// carry the skill index.
public sealed record AdviceRow(
    string Nl,
    int Buyin,
    int BiAvail,
    int Hands,
    double? Winrate,
    bool Reliable,
    bool Winning,
    string BandBR,
    LocalizedText Advice,
    int? SkillScore,
    string SkillBandCode,
    string VerdictCode,
    LocalizedText VerdictNote);

/// The whole advice result: the advice rows plus the summary paragraphs,
/// prose as localizable codes.
public sealed record BankrollAdviceResult(
    int? SkillScore,
    string SkillBandCode,
    IReadOnlyList<AdviceRow> Rows,
    IReadOnlyList<LocalizedText> Summary);
