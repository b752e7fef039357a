namespace MelraNo.Ui.Services;

/// <summary>
/// The layout banner about a hand-history file the import could not use: a client variant that is
/// not supported, or a platform's hand history no parser claims. One notice at a time, the latest.
/// </summary>
public sealed class UnsupportedVariantNotifier
{
    public enum NoticeKind { UnsupportedVariant, UnclaimedNickname }

    public sealed record Notice(NoticeKind Kind, string PlatformCode, string FileName, string? Sample);

    public Notice? Current { get; private set; }

    public event Action? Changed;

    public void Report(string platformCode, string fileName, string? sample, NoticeKind kind)
    {
        Current = new Notice(kind, platformCode, fileName, sample);
        Changed?.Invoke();
    }

    public void Dismiss()
    {
        if (Current is null) return;
        Current = null;
        Changed?.Invoke();
    }
}
