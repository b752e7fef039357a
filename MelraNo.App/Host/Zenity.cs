using System.ComponentModel;
using System.Diagnostics;

namespace MelraNo.App.Host;

/// <summary>Debian's <c>zenity</c> dialogs, the Linux counterpart of the Windows folder and save dialogs.</summary>
internal static class Zenity
{
    /// <summary>The chosen path, or null when cancelled or when zenity cannot run.</summary>
    public static string? Ask(params string[] args)
    {
        var start = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(start)!;
            var path = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return p.ExitCode == 0 && path.Length > 0 ? path : null;
        }
        catch (Win32Exception) { return null; }
    }
}
