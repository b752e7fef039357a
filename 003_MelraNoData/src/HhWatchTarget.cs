using MelraNo.Core.Parsing;

namespace MelraNo.Data;

/// <summary>
/// One watched path plus the file extensions its platform's parser reads.
/// </summary>
public sealed record HhWatchTarget(string Path, IReadOnlyList<string> Extensions)
{
    /// <summary>
    /// One watch target per <see cref="HhFolder"/>, carrying the extensions
    /// registered for that folder's platform.
    /// </summary>
    public static IReadOnlyList<HhWatchTarget> For(
        IEnumerable<HhFolder> folders,
        HandParserRegistry registry)
    {
        // The extension list comes from the folder's platform, so two folders on one platform
        // share the same extensions.
        return [.. folders.Select(folder => new HhWatchTarget(folder.Path, registry.FileExtensionsFor(folder.PlatformCode)))];
    }
}
