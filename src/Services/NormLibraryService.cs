/*
 * Keeps norms in two case-insensitive dictionaries keyed by code: master norms and project norms,
 * both read from the NormOverrides table and told apart by Scope. The constructor loads only
 * master rows, through its own short-lived context. AttachProject then loads every row from a
 * shared context and keeps that context, which is the only one later writes go to. Lookups,
 * searches and chapter lists run over a merged view in which a project norm hides the master norm
 * of the same code. NormCodeParser splits codes into the chapter and sub-chapter keys used for
 * grouping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

/// <summary>
/// Outcome of DeleteNorm: NotFound when no project norm has the code, and NotAttached when one
/// exists but no context is attached to delete it from.
/// </summary>
public enum DeleteNormResult { Deleted, NotAttached, NotFound }

/// <summary>Chapter / sub-chapter of a norm code: "AF.11213" → chapter "AF", sub-chapter "AF.11".</summary>
public static class NormCodeParser
{
    public static string ParseChapter(string? code)
    {
        var c = (code ?? "").Trim();
        int dot = c.IndexOf('.');
        // With a dot, the text before it is the chapter: "AF.11213" gives "AF". Without one, the
        // leading letters are used: "ab123" gives "AB". Null or blank input gives "", and callers
        // drop "" chapters.
        return (dot > 0 ? c[..dot] : new string(c.TakeWhile(char.IsLetter).ToArray())).ToUpperInvariant();
    }

    public static string ParseSubChapter(string? code)
    {
        var c = (code ?? "").Trim().ToUpperInvariant();
        int dot = c.IndexOf('.');
        if (dot < 0) return ParseChapter(c);
        // Keeps at most two digits after the dot: "af.11213" gives "AF.11", "AF.1X" gives "AF.1",
        // and "AF.X" gives "AF.".
        var digits = new string(c[(dot + 1)..].TakeWhile(char.IsDigit).Take(2).ToArray());
        return c[..(dot + 1)] + digits;
    }
}

/// <summary>
/// Norm library (định mức): the master norms of master.db plus the project/company norms that
/// override them by code. Both sit in master.db table NormOverrides, told apart by Scope.
/// </summary>
public class NormLibraryService
{
    private readonly string _masterDbPath;
    /// <summary>
    /// Case-insensitive keys make "af.11213" and "AF.11213" the same norm in both dictionaries.
    /// </summary>
    private readonly Dictionary<string, NormItem> _master = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NormItem> _overrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null until AttachProject is called. While it is null, every change stays in memory
    /// only.
    /// </summary>
    private MasterDbContext? _db;

    public NormLibraryService(string masterDbPath)
    {
        _masterDbPath = masterDbPath ?? "";
        // A missing file leaves the master set empty instead of throwing. The context is disposed
        // after loading, so this path never enables writes.
        if (!File.Exists(_masterDbPath)) return;
        using var db = new MasterDbContext(_masterDbPath);
        EnsureTable(db);
        foreach (var e in db.NormOverrides.AsNoTracking().Where(n => n.Scope == (int)NormScope.Master).ToList())
            _master[e.Code] = FromEntity(e);
    }

    public int MasterCount => _master.Count;
    public int OverrideCount => _overrides.Count;

    /// <summary>Attaches the shared master DB: loads its project norms and stores later changes there.</summary>
    public void AttachProject(MasterDbContext db)
    {
        _db = db;
        if (db == null) return;
        EnsureTable(db);
        foreach (var e in db.NormOverrides.AsNoTracking().ToList())
            (e.Scope == (int)NormScope.Project ? _overrides : _master)[e.Code] = FromEntity(e);
    }

    /// <summary>Project norm first, else the master norm of that code.</summary>
    public NormItem? Resolve(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        code = code.Trim();
        // Because the code is trimmed first, " AF.11213 " resolves the same as "AF.11213".
        return _overrides.TryGetValue(code, out var o) ? o : _master.TryGetValue(code, out var m) ? m : null;
    }

    /// <summary>
    /// Rebuilt on every call, so each query sees the latest overrides. A master norm appears only
    /// when no project norm shares its code.
    /// </summary>
    private IEnumerable<NormItem> Merged() =>
        _overrides.Values.Concat(_master.Values.Where(m => !_overrides.ContainsKey(m.Code))).OrderBy(n => n.Code, StringComparer.OrdinalIgnoreCase);

    public IEnumerable<NormItem> ResolveByPrefix(string? prefix)
    {
        var p = (prefix ?? "").Trim();
        return Merged().Where(n => n.Code.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Norms whose code or name contains every word of the query (all norms for an empty one).</summary>
    public IEnumerable<NormItem> SearchByName(string? query, int maxResults)
    {
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every word must appear in the code or the name. An empty query splits to no words, so
        // All is true and every norm passes up to maxResults. A negative maxResults returns
        // nothing.
        return Merged().Where(n => words.All(w => n.Code.Contains(w, StringComparison.OrdinalIgnoreCase)
                                               || (n.Name ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)))
                       .Take(Math.Max(0, maxResults));
    }

    public IEnumerable<string> GetChaptersMerged() =>
        Merged().Select(n => NormCodeParser.ParseChapter(n.Code)).Where(c => c.Length > 0).Distinct().OrderBy(c => c);

    public IEnumerable<(string Code, string Name, int Count)> GetChapterInfoMerged() =>
        Merged().GroupBy(n => NormCodeParser.ParseChapter(n.Code)).Where(g => g.Key.Length > 0).OrderBy(g => g.Key)
                .Select(g => (g.Key, g.Select(n => n.ChapterName).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "", g.Count()));

    public IEnumerable<string> GetSubChaptersForChapter(string chapter) =>
        Merged().Where(n => string.Equals(NormCodeParser.ParseChapter(n.Code), chapter, StringComparison.OrdinalIgnoreCase))
                .Select(n => NormCodeParser.ParseSubChapter(n.Code)).Distinct().OrderBy(s => s);

    public int CountInChapter(string chapter) =>
        Merged().Count(n => string.Equals(NormCodeParser.ParseChapter(n.Code), chapter, StringComparison.OrdinalIgnoreCase));

    public int CountInSubChapter(string subChapter) =>
        Merged().Count(n => string.Equals(NormCodeParser.ParseSubChapter(n.Code), subChapter, StringComparison.OrdinalIgnoreCase));

    public List<NormItem> ProjectNorms() => _overrides.Values.OrderBy(n => n.Code, StringComparer.OrdinalIgnoreCase).ToList();

    public NormItem? GetProjectNorm(string? code) =>
        code != null && _overrides.TryGetValue(code.Trim(), out var n) ? n : null;

    /// <summary>Adds or replaces a project norm (stored in the attached DB).</summary>
    public void AddOverride(NormItem norm)
    {
        if (norm == null || string.IsNullOrWhiteSpace(norm.Code)) throw new ArgumentException("Định mức thiếu mã hiệu.");
        norm.Code = norm.Code.Trim();
        norm.Scope = NormScope.Project;
        // The in-memory override takes effect at once, and it is persisted only when a context is
        // attached.
        _overrides[norm.Code] = norm;
        if (_db != null) Store(_db, norm, NormScope.Project);
    }

    /// <summary>Replaces master norms of the same codes (norm import).</summary>
    public int ImportMaster(IEnumerable<NormItem> norms)
    {
        int n = 0;
        foreach (var norm in norms ?? Enumerable.Empty<NormItem>())
        {
            if (string.IsNullOrWhiteSpace(norm.Code)) continue;
            norm.Code = norm.Code.Trim();
            norm.Scope = NormScope.Master;
            _master[norm.Code] = norm;
            // save: false queues each row, and the single SaveChanges below writes them all
            // together.
            if (_db != null) Store(_db, norm, NormScope.Master, save: false);
            n++;
        }
        _db?.SaveChanges();
        // Counts every norm that has a code, so a code repeated in the input is counted once per
        // occurrence.
        return n;
    }

    /// <summary>Deletes a project norm; state (master) norms cannot be deleted.</summary>
    public DeleteNormResult DeleteNorm(string code)
    {
        // The code is looked up before the attach check, so an unknown code reports NotFound even
        // with no context attached.
        if (code == null || !_overrides.ContainsKey(code.Trim())) return DeleteNormResult.NotFound;
        if (_db == null) return DeleteNormResult.NotAttached;
        code = code.Trim();
        _db.NormOverrides.RemoveRange(_db.NormOverrides.Where(n => n.Code == code && n.Scope == (int)NormScope.Project));
        // The database row is removed before the dictionary entry. If SaveChanges throws, the
        // in-memory norm is kept.
        _db.SaveChanges();
        _overrides.Remove(code);
        return DeleteNormResult.Deleted;
    }

    internal static void Store(MasterDbContext db, NormItem norm, NormScope scope, bool save = true)
    {
        // Store is internal and can be handed any context, so it makes sure the table exists
        // before querying it.
        EnsureTable(db);
        // Rows are matched on both code and scope, so a code can have a master row and a project
        // row side by side.
        var e = db.NormOverrides.FirstOrDefault(n => n.Code == norm.Code && n.Scope == (int)scope);
        if (e == null) db.NormOverrides.Add(e = new NormOverrideEntity { Code = norm.Code, Scope = (int)scope });
        e.Name = norm.Name ?? ""; e.Unit = norm.Unit ?? ""; e.Chapter = norm.Chapter ?? ""; e.ChapterName = norm.ChapterName ?? "";
        e.Section = norm.Section ?? ""; e.SectionName = norm.SectionName ?? ""; e.SourceDocument = norm.SourceDocument ?? "";
        e.Notes = norm.Notes ?? ""; e.ResourcesJson = JsonSerializer.Serialize(norm.Resources ?? new()); e.UpdatedAt = DateTime.Now;
        if (save) db.SaveChanges();
    }

    private static NormItem FromEntity(NormOverrideEntity e)
    {
        List<NormResource>? res = null;
        // Malformed JSON is caught here, and a JSON null falls through to res being null. Either
        // way the norm gets an empty resource list instead of failing the whole load.
        try { res = JsonSerializer.Deserialize<List<NormResource>>(e.ResourcesJson ?? "[]"); }
        catch (JsonException) { }
        return new NormItem
        {
            Code = e.Code, Name = e.Name, Unit = e.Unit, Scope = (NormScope)e.Scope, Chapter = e.Chapter,
            ChapterName = e.ChapterName, Section = e.Section, SectionName = e.SectionName,
            SourceDocument = e.SourceDocument, Notes = e.Notes, Resources = res ?? new()
        };
    }

    /// <summary>The table is not in the hand-written master schema, so it is created here on older files.</summary>
    private static void EnsureTable(MasterDbContext db) => db.Database.ExecuteSqlRaw(@"
        CREATE TABLE IF NOT EXISTS NormOverrides (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Code TEXT NOT NULL DEFAULT '', Scope INTEGER NOT NULL DEFAULT 0,
            Name TEXT NOT NULL DEFAULT '', Unit TEXT NOT NULL DEFAULT '', Chapter TEXT NOT NULL DEFAULT '',
            ChapterName TEXT NOT NULL DEFAULT '', Section TEXT NOT NULL DEFAULT '', SectionName TEXT NOT NULL DEFAULT '',
            SourceDocument TEXT NOT NULL DEFAULT '', Notes TEXT NOT NULL DEFAULT '', ResourcesJson TEXT NOT NULL DEFAULT '[]',
            UpdatedAt TEXT NOT NULL DEFAULT '');");
}
