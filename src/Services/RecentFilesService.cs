using System.IO;
using System.Text.Json;

namespace GalvoFen.Services;

/// <summary>
/// Recently opened or saved .inb projects, newest first, kept in
/// %AppData%\GalvoFen\recent-files.json. Every change is saved and raises Changed.
/// </summary>
public sealed class RecentFilesService
{
    public const int MaxCount = 20;

    public static RecentFilesService Instance { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalvoFen", "recent-files.json"));

    private readonly string _file;
    private readonly List<string> _paths = new();
    private readonly object _lock = new();

    public event Action Changed;

    internal RecentFilesService(string file)
    {
        _file = file;
        try
        {
            if (File.Exists(_file))
                _paths.AddRange(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_file)) ?? new());
        }
        catch { /* unreadable list: start empty */ }
    }

    /// <summary>A snapshot, newest first.</summary>
    public IReadOnlyList<string> RecentPaths { get { lock (_lock) return _paths.ToList(); } }

    /// <summary>Puts the path at the top (once, compared by full path ignoring case).</summary>
    public void Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Stored paths are always absolute. An invalid path throws here, before the list is
        // touched.
        var full = Path.GetFullPath(path);
        Update(() =>
        {
            _paths.RemoveAll(p => Same(p, full));
            _paths.Insert(0, full);
            // Entries beyond MaxCount (20) drop off the oldest end.
            if (_paths.Count > MaxCount) _paths.RemoveRange(MaxCount, _paths.Count - MaxCount);
            return true;
        });
    }

    public void Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Same normalises both sides, so a relative path removes its absolute entry.
        Update(() => _paths.RemoveAll(p => Same(p, path)) > 0);
    }

    /// <summary>Drops the paths whose file no longer exists.</summary>
    public void PruneNonExistent() => Update(() => _paths.RemoveAll(p => !File.Exists(p)) > 0);

    private static bool Same(string a, string b)
    {
        // If either path cannot be normalised, a plain case-insensitive comparison is used.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    private void Update(Func<bool> change)
    {
        lock (_lock)
        {
            // With no change there is no write and no Changed event.
            if (!change()) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                File.WriteAllText(_file, JsonSerializer.Serialize(_paths));
            }
            catch { /* the list stays changed in memory */ }
        }
        // Changed is raised outside the lock, so handlers never run while holding it.
        Changed?.Invoke();
    }
}
