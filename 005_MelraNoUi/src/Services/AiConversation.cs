namespace MelraNo.Ui.Services;

/// <summary>The AI chat of the signed-in user, kept while the app runs and cleared at logout.</summary>
public sealed class AiConversation
{
    private readonly List<AiInteraction> _items = [];

    public event Action? Changed;

    public IReadOnlyList<AiInteraction> Items
    {
        get { lock (_items) return [.. _items]; }
    }

    public void Add(AiInteraction interaction)
    {
        lock (_items) _items.Add(interaction);
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_items) _items.Clear();
        Changed?.Invoke();
    }
}
