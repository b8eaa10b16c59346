/*
 * Reads and writes JSON package files that carry a kind tag, exporter, export time and a list of
 * items. Company norms and project templates each keep a per-user file under %AppData%\GalvoFen
 * and use the same format for export and import. Every operation reads or rewrites the whole file.
 * Read rejects a file whose kind tag differs, ignoring case, so one store's file cannot be loaded
 * as the other's. CompanyNormStore can also upsert one norm by code, copy the stored norms into
 * the norm library, or write them into a master DB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GalvoFen.Models;

namespace GalvoFen.Models
{
    /// <summary>Set of typical work items for a project type (.inbtpl packages).</summary>
    public sealed class ProjectTemplate
    {
        /// <summary>
        /// Each new instance gets a fresh id. Deserializing a package replaces it with the stored
        /// id.
        /// </summary>
        public string TemplateId { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string ProjectType { get; set; } = "";
        public string ProjectClass { get; set; } = "";
        public string Author { get; set; } = "";
        public string Description { get; set; } = "";
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
        public List<ProjectTemplateItem> Items { get; set; } = new();
        public int ItemCount => Items.Count;
        /// <summary>
        /// Blank parts are skipped. Type "Residential", empty class and name "Basic" give
        /// "Residential - Basic".
        /// </summary>
        public string DisplayTitle =>
            string.Join(" - ", new[] { ProjectType, ProjectClass, Name }.Where(s => !string.IsNullOrWhiteSpace(s)));
        public override string ToString() => DisplayTitle;
    }
}

namespace GalvoFen.Services
{
    /// <summary>JSON package file shared by .inbnorm and .inbtpl: kind, author, time and the items.</summary>
    internal static class JsonPackage
    {
        /// <summary>
        /// This is the on-disk shape of both package kinds. Only the Kind string tells them apart.
        /// </summary>
        private sealed class Doc<T>
        {
            public string Kind { get; set; } = "";
            public string ExportedBy { get; set; } = "";
            public DateTime? ExportedAtUtc { get; set; }
            public List<T> Items { get; set; } = new();
        }

        /// <summary>
        /// The target file is overwritten directly. A null items sequence is written as an empty
        /// list and a null author as "".
        /// </summary>
        public static void Write<T>(string path, string kind, IEnumerable<T> items, string? by)
        {
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the working directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var doc = new Doc<T> { Kind = kind, ExportedBy = by ?? "", ExportedAtUtc = DateTime.UtcNow, Items = items?.ToList() ?? new() };
            File.WriteAllText(path, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Expected failures are returned as Ok=false with a message instead of thrown. Exceptions
        /// of other types still propagate.
        /// </summary>
        public static (bool Ok, string Error, List<T> Items, string By, DateTime? At) Read<T>(string path, string kind)
        {
            try
            {
                var doc = JsonSerializer.Deserialize<Doc<T>>(File.ReadAllText(path));
                // A JSON "null" document, or a package of the other kind, gives a kind error with
                // an empty list.
                if (doc == null || !string.Equals(doc.Kind, kind, StringComparison.OrdinalIgnoreCase))
                    return (false, $"Không phải gói {kind}.", new(), "", null);
                return (true, "", doc.Items ?? new(), doc.ExportedBy ?? "", doc.ExportedAtUtc);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return (false, ex.Message, new(), "", null);
            }
        }

        /// <summary>
        /// A missing, unreadable or wrong-kind file all load as an empty list, and the error text
        /// is dropped.
        /// </summary>
        public static List<T> Load<T>(string path, string kind) => File.Exists(path) ? Read<T>(path, kind).Items : new();

        public static string UserFile(string name) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalvoFen", name);
    }

    /// <summary>
    /// Company norms (định mức doanh nghiệp) kept outside master.db, so they survive a master DB
    /// reset; exported and imported as .inbnorm packages.
    /// </summary>
    public class CompanyNormStore
    {
        private const string Kind = "inbnorm";
        private readonly string _path;

        /// <summary>
        /// An explicit path lets the store point at another file. By default it uses
        /// company-norms.inbnorm in the user's AppData folder.
        /// </summary>
        public CompanyNormStore(string? path = null) => _path = path ?? JsonPackage.UserFile("company-norms.inbnorm");

        public sealed class PackageResult
        {
            public bool Ok { get; init; }
            public string Error { get; init; } = "";
            public List<NormItem> Norms { get; init; } = new();
            public string ExportedBy { get; init; } = "";
            public DateTime? ExportedAtUtc { get; init; }
        }

        public List<NormItem> LoadAll() => JsonPackage.Load<NormItem>(_path, Kind);

        public void SaveAll(IEnumerable<NormItem> norms, string? by) => JsonPackage.Write(_path, Kind, norms, by);

        public void Upsert(NormItem norm)
        {
            var all = LoadAll();
            // Codes match ignoring case, and every earlier entry with that code is removed, so
            // after an upsert the code appears once, at the end of the list.
            all.RemoveAll(n => string.Equals(n.Code, norm.Code, StringComparison.OrdinalIgnoreCase));
            all.Add(norm);
            // A whole-file rewrite is stamped with this machine's name as exporter.
            SaveAll(all, Environment.MachineName);
        }

        /// <summary>Puts the stored company norms into the library as project norms.</summary>
        public int SeedIntoLibrary(NormLibraryService library)
        {
            int n = 0;
            // Norms the library already has as a project norm with the same code are left alone.
            // The return value counts only the norms added.
            foreach (var norm in LoadAll())
                if (library.GetProjectNorm(norm.Code) == null) { library.AddOverride(norm); n++; }
            return n;
        }

        /// <summary>Writes the stored company norms into a (freshly reset) master DB.</summary>
        public int RestoreIntoDb(MasterDbContext db)
        {
            var all = LoadAll();
            // All norms are staged with save false and committed in one SaveChanges. The count
            // returned is the number of norms read from the file.
            foreach (var norm in all) NormLibraryService.Store(db, norm, NormScope.Project, save: false);
            db.SaveChanges();
            return all.Count;
        }

        /// <summary>
        /// This uses the same format as the user file, so an exported package can also serve as a
        /// store file.
        /// </summary>
        public static void ExportPackage(string path, IEnumerable<NormItem> norms, string? exportedBy) =>
            JsonPackage.Write(path, Kind, norms, exportedBy);

        public static PackageResult ReadPackage(string path)
        {
            var r = JsonPackage.Read<NormItem>(path, Kind);
            return new PackageResult { Ok = r.Ok, Error = r.Error, Norms = r.Items, ExportedBy = r.By, ExportedAtUtc = r.At };
        }
    }

    /// <summary>Project-type template sets (bộ công tác), kept per user and exchanged as .inbtpl.</summary>
    public class ProjectTemplateStore
    {
        private const string Kind = "inbtpl";
        private readonly string _path;

        /// <summary>
        /// The default is project-templates.inbtpl in the same AppData folder as the norms.
        /// </summary>
        public ProjectTemplateStore(string? path = null) => _path = path ?? JsonPackage.UserFile("project-templates.inbtpl");

        public sealed class PackageResult
        {
            public bool Ok { get; init; }
            public string Error { get; init; } = "";
            public List<ProjectTemplate> Templates { get; init; } = new();
        }

        public List<ProjectTemplate> LoadAll() => JsonPackage.Load<ProjectTemplate>(_path, Kind);

        public void SaveAll(IEnumerable<ProjectTemplate> templates, string? by) => JsonPackage.Write(_path, Kind, templates, by);

        public static void ExportPackage(string path, IEnumerable<ProjectTemplate> templates, string? exportedBy) =>
            JsonPackage.Write(path, Kind, templates, exportedBy);

        public static PackageResult ReadPackage(string path)
        {
            var r = JsonPackage.Read<ProjectTemplate>(path, Kind);
            // Exporter and export time from the package are not passed on for templates.
            return new PackageResult { Ok = r.Ok, Error = r.Error, Templates = r.Items };
        }
    }
}
