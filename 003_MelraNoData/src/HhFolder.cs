namespace MelraNo.Data;

// HH 폴더 등록(플랫폼별 폴더).
public sealed record HhFolder(string PlatformCode, string Path)
{
    // 파일을 담는 등록 폴더가 가진 플랫폼(경로 세그먼트 경계로 매칭, 가장 구체적인 쪽 우선).
    public static string? PlatformCodeFor(IEnumerable<HhFolder> folders, string filePath)
    {
        var file = Normalize(filePath);
        var best = (Dir: (HhFolder?)null, Len: -1);
        foreach (var f in folders)
        {
            if (string.IsNullOrWhiteSpace(f.Path)) continue;
            var dir = Normalize(f.Path);
            // The appended separator keeps "C:\HH" from matching "C:\HH2\x.txt"; the strictly
            // longer check keeps the first of equal-length matches.
            if (dir.Length > best.Len && file.StartsWith(dir + '\\', StringComparison.OrdinalIgnoreCase))
                best = (f, dir.Length);
        }
        return best.Dir?.PlatformCode;
    }

    private static string Normalize(string path)
        => path.Trim().Replace('/', '\\').TrimEnd('\\');
}
