using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvoFen.Models;

namespace GalvoFen.Services;

public class InvalidInbPriceFormatException : Exception
{
    public InvalidInbPriceFormatException(string message) : base(message) { }
}

public sealed class InbPricePackageData
{
    public InbPriceManifest Manifest { get; init; } = new();
    public List<InbPriceEntry> Entries { get; init; } = new();
}

/// <summary>
/// Province price package (.inbprice): a ZIP with manifest.json and entries.json; the manifest
/// carries the entry count and the SHA-256 of entries.json, checked on load.
/// </summary>
public static class InbPriceFile
{
    public const int MaxSchemaVersion = 2;
    private const string ManifestName = "manifest.json", EntriesName = "entries.json";
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static void Save(string path, InbPriceManifest manifest, IReadOnlyCollection<InbPriceEntry> entries)
    {
        // Serialized once, so the hash in the manifest covers exactly the bytes stored as
        // entries.json. Load hashes the stored bytes, not a re-serialization.
        var entriesJson = JsonSerializer.SerializeToUtf8Bytes(entries, Opts);
        // The caller's manifest is updated in place: the count, the hash and, when unset, the
        // export time.
        manifest.EntryCount = entries.Count;
        manifest.ContentHash = Convert.ToHexString(SHA256.HashData(entriesJson));
        if (manifest.ExportedAtUtc == default) manifest.ExportedAtUtc = DateTime.UtcNow;
        // The package is built beside the target and moved over it only after the archive is
        // closed, so a failed save leaves an existing package untouched.
        var tmp = path + ".tmp";
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            Write(zip, ManifestName, JsonSerializer.SerializeToUtf8Bytes(manifest, Opts));
            Write(zip, EntriesName, entriesJson);
        }
        // This must follow the using block, because the ZIP's central directory is written when
        // the archive is disposed.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Manifest only (package list), checked for format.</summary>
    public static InbPriceManifest Peek(string path)
    {
        using var zip = OpenZip(path);
        return ReadManifest(zip);
    }

    public static InbPricePackageData Load(string path)
    {
        using var zip = OpenZip(path);
        var manifest = ReadManifest(zip);
        var bytes = ReadBytes(zip, EntriesName);
        // An empty hash skips the check. The comparison ignores case, although ToHexString writes
        // upper case.
        if (!string.IsNullOrEmpty(manifest.ContentHash) &&
            !string.Equals(manifest.ContentHash, Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidInbPriceFormatException("Gói giá bị hỏng: mã kiểm tra nội dung không khớp.");
        var entries = JsonSerializer.Deserialize<List<InbPriceEntry>>(bytes) ?? new();
        // The count is checked even when the hash check was skipped.
        if (entries.Count != manifest.EntryCount)
            throw new InvalidInbPriceFormatException($"Gói giá có {entries.Count} dòng, manifest ghi {manifest.EntryCount}.");
        return new InbPricePackageData { Manifest = manifest, Entries = entries };
    }

    private static ZipArchive OpenZip(string path)
    {
        // Only a non-ZIP file is mapped to the format exception; a missing or locked file throws
        // its own IO error.
        try { return ZipFile.OpenRead(path); }
        catch (InvalidDataException) { throw new InvalidInbPriceFormatException("File không phải gói giá .inbprice."); }
    }

    private static InbPriceManifest ReadManifest(ZipArchive zip)
    {
        InbPriceManifest? m;
        try { m = JsonSerializer.Deserialize<InbPriceManifest>(ReadBytes(zip, ManifestName)); }
        catch (JsonException) { m = null; }
        if (m == null) throw new InvalidInbPriceFormatException("Manifest của gói giá không đọc được.");
        // Older schema versions load as they are; only newer ones are refused.
        if (m.SchemaVersion > MaxSchemaVersion)
            throw new InvalidInbPriceFormatException($"Gói giá phiên bản {m.SchemaVersion} mới hơn chương trình (tối đa {MaxSchemaVersion}).");
        return m;
    }

    private static byte[] ReadBytes(ZipArchive zip, string name)
    {
        var e = zip.GetEntry(name) ?? throw new InvalidInbPriceFormatException($"Gói giá thiếu {name}.");
        using var s = e.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static void Write(ZipArchive zip, string name, byte[] data)
    {
        using var s = zip.CreateEntry(name).Open();
        s.Write(data);
    }
}
