using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GalvoFen.Services.Estimates;

/// <summary>
/// Danh sách norm code vừa dùng gần đây — để người dùng truy cập nhanh
/// (VD AE.22110 Công tác đào đất, AG.11100 Công tác bê tông...).
/// Persist qua AppData\Roaming\GalvoFen\recent_norms.json.
/// </summary>
public class RecentNormsService
{
    /// <summary>
    /// Lazy gives one thread-safe instance that loads from disk on first use; the list itself has
    /// no locking.
    /// </summary>
    public static RecentNormsService Instance => _instance.Value;
    private static readonly Lazy<RecentNormsService> _instance = new(() => new RecentNormsService());

    private const int MAX_RECENT = 10;
    private readonly string _filePath;
    private readonly List<string> _codes = new();

    private RecentNormsService()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GalvoFen");
        // A failure here is ignored; later Save and Load calls fail quietly through their own
        // catch blocks.
        try { Directory.CreateDirectory(dir); } catch { }
        _filePath = Path.Combine(dir, "recent_norms.json");
        Load();
    }

    public IReadOnlyList<string> Codes => _codes.AsReadOnly();

    /// <summary>Phần tử mới đẩy lên đầu, dedup. Cắt danh sách còn tối đa MAX_RECENT.</summary>
    public void Add(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        // Remove then Insert moves an existing code to the front instead of duplicating it;
        // matching is case-sensitive.
        _codes.Remove(code);
        _codes.Insert(0, code);
        while (_codes.Count > MAX_RECENT) _codes.RemoveAt(_codes.Count - 1);
        Save();
    }

    /// <summary>Xoá 1 code khỏi list gần đây.</summary>
    public void Remove(string code)
    {
        if (_codes.Remove(code)) Save();
    }

    /// <summary>Xoá toàn bộ.</summary>
    public void Clear()
    {
        _codes.Clear();
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            var json = File.ReadAllText(_filePath);
            var loaded = JsonSerializer.Deserialize<List<string>>(json);
            if (loaded is null) return;
            _codes.Clear();
            // Take keeps a hand-edited or older file from growing the list beyond MAX_RECENT.
            _codes.AddRange(loaded.Take(MAX_RECENT));
        }
        catch (Exception) { _codes.Clear(); }
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_codes,
                new JsonSerializerOptions { WriteIndented = true });
            // Writing to a temp file and then replacing keeps a crash mid-write from truncating
            // the existing list; Move is used when no target exists because File.Replace requires
            // one.
            var tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(_filePath)) File.Replace(tmp, _filePath, null);
            else File.Move(tmp, _filePath);
        }
        catch (Exception) { /* ignore — recent list là optional */ }
    }
}
