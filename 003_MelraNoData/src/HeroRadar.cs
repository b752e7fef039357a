using MelraNo.Core.Players;

namespace MelraNo.Data;

// 영웅 스탯 방사형 차트(radar) 표출 데이터(값 계산, UI 분리).
//  축 = 포맷의 목표치(HeroTargets) 전부(목표치나 표본이 없으면 미측정, 0점).
//  값 = 구간(BandOf)을 RadarScore 로 환산한 점수.
public sealed record RadarAxis(string Code, string Label, int Score, bool Measured);

public static class HeroRadar
{
    // 목표치 전체(HeroTargets.Stats 순서).
    public static IReadOnlyList<RadarAxis> Build(FormatCounters hero)
    {
        var f = hero.Profile;
        var axes = new List<RadarAxis>(HeroTargets.Stats.Count);
        foreach (var stat in HeroTargets.Stats)
        {
            // An axis is always added, so the chart keeps one spoke per target stat even when
            // unmeasured.
            var t = f?.TargetOf(stat.Code);
            if (t is null || !hero.Counters.TryGetValue(t.Code, out var c) || c.Opp <= 0)
            { axes.Add(new RadarAxis(stat.Code, stat.ShortLabel, 0, false)); continue; }
            // Unlike the insights, the raw unrounded percentage is scored and no sample
            // reliability check is applied.
            double pct = 100.0 * c.Num / c.Opp;
            axes.Add(new RadarAxis(t.Code, t.ShortLabel,
                HeroTargets.RadarScore(HeroTargets.BandOf(t, pct)), true));
        }
        return axes;
    }
}
