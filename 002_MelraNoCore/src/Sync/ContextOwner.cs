namespace MelraNo.Core.Sync;

/// <summary>Di chi sono i contatori di un contesto: gli avversari di tutti (Total) o gli hero dell'account.</summary>
public enum ContextOwner
{
    Total, Heroes
}
