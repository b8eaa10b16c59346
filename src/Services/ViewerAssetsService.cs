using System.IO;

namespace GalvoFen.Services;

/// <summary>
/// The 3D viewer's web files. The install folder (&lt;exe&gt;\viewer) may be read-only, while the
/// viewer also caches model files and libraries beside its pages, so the pages are mirrored into
/// a writable folder (%LocalAppData%\GalvoFen\viewer) that WebView2 serves as https://myapp.local.
/// </summary>
public static class ViewerAssetsService
{
    private static readonly object _lock = new();

    public static string BundledViewerDir => Path.Combine(AppContext.BaseDirectory, "viewer");

    /// <summary>The writable viewer folder (created on first use).</summary>
    public static string GetRuntimeViewerDir()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen", "viewer");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Copies every bundled viewer file that is missing in the runtime folder or differs from it
    /// in size or time. Files only the runtime folder holds (cached models) are left alone.
    /// </summary>
    public static void EnsureMirrored()
    {
        lock (_lock)
        {
            var src = BundledViewerDir;
            if (!Directory.Exists(src)) return;
            var dst = GetRuntimeViewerDir();
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(dst, Path.GetRelativePath(src, file));
                try
                {
                    var s = new FileInfo(file);
                    var t = new FileInfo(target);
                    if (t.Exists && t.Length == s.Length && t.LastWriteTimeUtc == s.LastWriteTimeUtc) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, overwrite: true);
                    File.SetLastWriteTimeUtc(target, s.LastWriteTimeUtc);
                }
                catch (IOException) { /* a file the viewer holds open is copied on a later start */ }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
