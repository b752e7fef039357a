/*
 * Fetches the update package whole into memory, checks it against the declared release, saves it
 * as melrano-{version}.pkg under the download directory and opens it through the shell.
 * InstallAsync maps each stage to its own result: the same version as the running app gives
 * NothingToDo with no request, an HTTP error gives Failed "download_failed", a pin verdict other
 * than Match gives Refused with nothing written, and a file or launch error gives Failed
 * "install_failed".
 */
using System.ComponentModel;
using System.Diagnostics;
using MelraNo.Cloud.Analysis;
using MelraNo.Core.Installer;
using MelraNo.Core.Updates;
using MelraNo.Ui;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>
/// Downloads the declared release's package from the server (<c>/client-version/package</c>), checks
/// its SHA-256 against the release's pin and hands the verified file to the OS to open.
/// </summary>
public sealed class UpdateInstaller(HttpClient http, AnalysisApiConfig api, string downloadDirectory) : IUpdateInstaller
{
    public bool Available => true;

    public async Task<UpdateInstallResult> InstallAsync(ClientRelease declared, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        if (declared.Version == AppInfo.Version) return new UpdateInstallResult.NothingToDo();
        byte[] package;
        // Only HTTP errors become a result; a cancellation through ct propagates to the caller.
        try { package = await DownloadAsync(progress, ct); }
        catch (HttpRequestException e) { return new UpdateInstallResult.Failed("download_failed", e.Message); }
        var pin = UpdatePin.Check(package, declared);
        if (pin != UpdatePinVerdict.Match) return new UpdateInstallResult.Refused(pin);
        try
        {
            Directory.CreateDirectory(downloadDirectory);
            var path = Path.Combine(downloadDirectory, $"melrano-{declared.Version}.pkg");
            await File.WriteAllBytesAsync(path, package, ct);
            // Applying means the package was handed to the OS to open, not that it was installed.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return new UpdateInstallResult.Applying();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            return new UpdateInstallResult.Failed("install_failed", e.Message);
        }
    }

    private async Task<byte[]> DownloadAsync(IProgress<int>? progress, CancellationToken ct)
    {
        using var resp = await http.GetAsync(api.BaseUrl + "/client-version/package", HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var length = resp.Content.Headers.ContentLength;
        await using var body = await resp.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(chunk, ct)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // Percent of the declared length, e.g. 40960 of 163840 bytes gives 25; with no or zero
            // Content-Length only the final 100 is reported.
            if (length > 0) progress?.Report((int)(100 * buffer.Length / length.Value));
        }
        progress?.Report(100);
        return buffer.ToArray();
    }
}
