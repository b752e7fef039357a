// Stand-in for the Windows host's table-window enumeration (EnumWindows/GetWindowRect and z-order),
// which cannot run on this machine: the open "table windows" are described in a small JSON file.
using System.Text.Json;
using MelraNo.Core.Parsing;
using MelraNo.Core.Tracking;

namespace MelraNo.Stubs.Desktop;

/// <summary>
/// Polls a JSON file listing the open windows and feeds each snapshot to <see cref="LiveTableSet"/>:
/// <c>[{"handle":1,"title":"…","process":"PokerStars.exe","left":0,"top":0,"width":1000,"height":700,"obscured":false}]</c>.
/// A missing handle is the entry's 1-based position; a missing file means no window is open.
/// </summary>
public sealed class JsonWindowSource : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly string _path;
    private readonly LiveTableSet _tables;
    private readonly Action<Action> _post;
    private readonly CancellationTokenSource _stop = new();

    public JsonWindowSource(string path, LiveTableSet tables, Action<Action>? post = null)
    {
        _path = path;
        _tables = tables;
        _post = post ?? (action => action());
    }

    public void Start() => _ = Task.Run(async () =>
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        do Poll(); while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false));
    });

    /// <summary>Reads the file once and feeds it; a file caught half-written is skipped until the next poll.</summary>
    public void Poll()
    {
        List<Entry>? entries;
        try
        {
            entries = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path), Json)
                : [];
        }
        catch (Exception e) when (e is IOException or JsonException) { return; }
        var windows = (entries ?? []).Select((e, i) => new OpenWindow(
            (nint)(e.Handle ?? i + 1),
            new WindowInfo(e.Title ?? "", e.Process ?? ""),
            new WindowRect(e.Left, e.Top, e.Width, e.Height),
            e.Obscured)).ToList();
        _post(() => _tables.Apply(windows));
    }

    public void Dispose() => _stop.Cancel();

    private sealed record Entry(long? Handle, string? Title, string? Process, int Left, int Top, int Width, int Height, bool Obscured);
}
