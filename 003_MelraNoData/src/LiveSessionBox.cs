namespace MelraNo.Data;

/// <summary>Снимок Live-сессии для отчёта UI.</summary>
public sealed record LiveSessionBox(string Id, LiveTableView View, DateTime? ClosedAt)
{
    /// <summary>Закрыта ли сессия стола.</summary>
    public bool Closed => ClosedAt is not null;
}
