using MelraNo.Core;
using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>Строка блока последних рук героя.</summary>
/// <param name="PlayedAt">Момент раздачи.</param>
/// <param name="Position">Позиция героя в раздаче.</param>
/// <param name="Cards">Карманные две карты героя.</param>
/// <param name="HandType">Тип его стартовой руки.</param>
/// <param name="Net">Доход за раздачу.</param>
/// <param name="HandId">Идентификатор раздачи.</param>
/// <param name="Analyzable">true — раздача доступна для анализа.</param>
public sealed record LiveRecentHand(
    DateTime PlayedAt,
    string Position,
    string Cards,
    HeroHandType? HandType,
    Money Net,
    string HandId,
    bool Analyzable);
