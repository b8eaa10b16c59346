/*
 * Holds the labour-role list in one process-wide instance, filled from LaborRoles.json under
 * FilePath.TimeLiner when the static Instance is built. Add, Update and Remove change the
 * in-memory Roles collection, then rewrite the whole file, then raise Changed. Lookups scan Roles
 * linearly by exact Id or by case-insensitive name. Save discards every exception, so a failed
 * write leaves memory and disk different with no signal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.Models;

namespace GalvoFen.Services;

public class LaborRoleService
{
    /// <summary>
    /// Changed carries no payload, so subscribers must re-read Roles.
    /// </summary>
    public event Action Changed;

    private static readonly string _filePath = Path.Combine(FilePath.TimeLiner, "LaborRoles.json");

    /// <summary>
    /// The same options are used to read and write, so camelCase names round-trip. Null properties
    /// are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ObservableCollection<GalvoFen.Models.LaborRole> Roles { get; } = new();

    public static LaborRoleService Instance { get; } = new();

    /// <summary>
    /// When the file is missing, empty, unreadable or holds no roles, the default roles are seeded
    /// and written back; an unreadable file is first copied to a ".bak" file beside it.
    /// </summary>
    private LaborRoleService()
    {
        // Load only appends. A file holding an empty array leaves Count at 0 and so triggers
        // seeding, the same as a missing file.
        Load();
        if (Roles.Count == 0)
            SeedDefaults();
    }

    /// <summary>
    /// Without a colour, the role takes the palette slot at the current count: with 5 roles it gets
    /// GetColor(5). Duplicate names are not checked.
    /// </summary>
    public GalvoFen.Models.LaborRole Add(string name, string category = "Xây dựng", int defaultLevel = 3, string color = null)
    {
        var role = new GalvoFen.Models.LaborRole { Name = name, Category = category, DefaultLevel = defaultLevel, Color = color ?? GalvoFen.Models.LaborRoleRegistry.GetColor(Roles.Count) };
        Roles.Add(role);
        Save();
        Changed?.Invoke();
        return role;
    }

    public void Update(GalvoFen.Models.LaborRole role)
    {
        // When no role has this Id, nothing is replaced, but the file is still saved and Changed
        // still fires.
        var idx = Roles.ToList().FindIndex(r => r.Id == role.Id);
        if (idx >= 0) Roles[idx] = role;
        Save();
        Changed?.Invoke();
    }

    public void Remove(string id)
    {
        // An unknown id is a no-op: no save and no event.
        var r = Roles.FirstOrDefault(r => r.Id == id);
        if (r != null)
        {
            Roles.Remove(r);
            Save();
            Changed?.Invoke();
        }
    }

    public GalvoFen.Models.LaborRole GetById(string id) => Roles.FirstOrDefault(r => r.Id == id);

    public GalvoFen.Models.LaborRole GetByName(string name) =>
        Roles.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A stored colour wins. Otherwise the palette colour at the role's position is used, and an
    /// unknown name falls back to slot 0.
    /// </summary>
    public string GetColor(string roleName)
    {
        var role = GetByName(roleName);
        if (role != null && !string.IsNullOrEmpty(role.Color)) return role.Color;
        var idx = Roles.ToList().FindIndex(r => string.Equals(r.Name, roleName, StringComparison.OrdinalIgnoreCase));
        return GalvoFen.Models.LaborRoleRegistry.GetColor(idx < 0 ? 0 : idx);
    }

    private void Save()
    {
        try
        {
            // The directory is created on every save, so a missing folder does not make the write
            // fail.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            var json = JsonSerializer.Serialize(Roles.ToList(), _opts);
            File.WriteAllText(_filePath, json);
        }
        catch { }
    }

    private void Load()
    {
        try
        {
            // A missing or blank file returns quietly with Roles empty, which makes the
            // constructor seed defaults.
            if (!File.Exists(_filePath)) return;
            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json)) return;
            var roles = JsonSerializer.Deserialize<List<GalvoFen.Models.LaborRole>>(json, _opts);
            if (roles == null) return;
            // Roles are added only after Deserialize has finished, so a parse failure adds
            // nothing.
            foreach (var r in roles) Roles.Add(r);
        }
        catch
        {
            // An existing file that cannot be read is kept as a copy before the defaults replace it.
            try { if (File.Exists(_filePath)) File.Copy(_filePath, _filePath + ".bak", true); } catch { }
        }
    }

    /// <summary>
    /// Each default role gets the palette index of its position. This matches the colour GetColor
    /// computes for seeded roles that have no stored colour.
    /// </summary>
    private void SeedDefaults()
    {
        for (int i = 0; i < LaborRoleRegistry.DefaultRoles.Count; i++)
        {
            var name = LaborRoleRegistry.DefaultRoles[i];
            Roles.Add(new GalvoFen.Models.LaborRole
            {
                Name = name,
                Category = GuessCategory(name),
                DefaultLevel = 3,
                Color = LaborRoleRegistry.GetColor(i)
            });
        }
        Save();
    }

    /// <summary>
    /// Checks run in order and the first match wins, ignoring case. A name containing both "sơn"
    /// and "điện" gets "Cơ điện". Anything unmatched gets "Xây dựng".
    /// </summary>
    private static string GuessCategory(string role)
    {
        if (role.Contains("điện", StringComparison.OrdinalIgnoreCase)) return "Cơ điện";
        if (role.Contains("nước", StringComparison.OrdinalIgnoreCase)) return "Cơ điện";
        if (role.Contains("cơ khí", StringComparison.OrdinalIgnoreCase)) return "Cơ điện";
        if (role.Contains("lắp máy", StringComparison.OrdinalIgnoreCase)) return "Cơ điện";
        if (role.Contains("sơn", StringComparison.OrdinalIgnoreCase)) return "Hoàn thiện";
        if (role.Contains("ốp lát", StringComparison.OrdinalIgnoreCase)) return "Hoàn thiện";
        if (role.Contains("kỹ sư", StringComparison.OrdinalIgnoreCase)) return "Quản lý";
        return "Xây dựng";
    }
}
