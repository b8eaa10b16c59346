/*
 * Keeps the project's saved 3D perspective views, which are named camera, environment, section,
 * lock and crop states, in one JSON row of the project database and mirrors them into the live UI.
 * Views holds a built-in main entry plus the loaded views; EnsureProject rebuilds it whenever the
 * database object changes, and the mutators write it back through Save, either at once or through
 * a debounced timer. Each view opens either as its own live tab, tracked in _tabs, or, when a live
 * frame cannot be opened, by applying its camera and environment on the primary 3D viewer.
 * Page-side scripts under window.bim4d are driven through WebView2 ExecuteScriptAsync for camera,
 * environment, section, crop frame and visibility/graphics state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.WebView2.Core;
using GalvoFen.Anim4D;
using GalvoFen.Coord;
using GalvoFen.Panels;
using GalvoFen.Phasing;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using GalvoFen.ViewProps;
using GalvoFen.Views;

namespace GalvoFen.Plan
{
    public static class PerspectiveService
    {
        /// <summary>
        /// Name of the table holding the views; only the row keyed RowId is read or written, so the
        /// whole list lives in one JSON document.
        /// </summary>
        public const string Table = "b3d_View3D";
        private const string RowId = "list";
        /// <summary>
        /// Format tag written at the root of each saved document; loading does not check it.
        /// </summary>
        private const string Format = "innoview3d/1";

        /// <summary>
        /// Each script guards every level of window.bim4d so a page without the API yields null
        /// instead of a script error, which PrimaryEvalAsync and Unwrap then treat as "no value".
        /// </summary>
        private const string CamStateJs = "(window.bim4d && window.bim4d.cam) ? window.bim4d.cam.state() : null";
        private const string EnvSnapshotJs = "(window.bim4d && window.bim4d.env) ? window.bim4d.env.snapshot() : null";
        private const string SectionSaveJs = "(window.bim4d && window.bim4d.section && window.bim4d.section.save) ? window.bim4d.section.save() : null";

        /// <summary>
        /// Database context the current Views were loaded from; EnsureProject compares it by
        /// reference to detect a change of database.
        /// </summary>
        private static EstimateDbContext _db;
        /// <summary>
        /// Weak reference so EnsureTable runs its CREATE statement once per context without keeping
        /// a discarded context alive.
        /// </summary>
        private static WeakReference<EstimateDbContext> _ensured;
        /// <summary>
        /// Set once so the CoordFrameService handler is subscribed a single time no matter how
        /// often EnsureWatching runs.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Set after the first ApplyOnPrimaryAsync so its explanatory message box appears once per
        /// run of the application.
        /// </summary>
        private static bool _transientNoted;
        /// <summary>
        /// True only after the stored row was read and parsed; Create, DuplicateAsync, the lock
        /// methods, SetCrop and OnSectionChanged refuse to run while it is false.
        /// </summary>
        private static bool _loadOk;
        /// <summary>
        /// Debounce timer shared by SaveSoon calls; _saveDirty accumulates whether any of the
        /// coalesced calls asked to mark the project dirty.
        /// </summary>
        private static DispatcherTimer _saveTimer;
        private static bool _saveDirty;
        /// <summary>
        /// Sequence number for ApplyMainSectionSoon: each call increments it, so an older retry
        /// loop sees a mismatch and stops.
        /// </summary>
        private static int _mainSecSeq;

        /// <summary>
        /// Starts with the main entry; EnsureProject keeps the same main instance across reloads
        /// and removes everything else.
        /// </summary>
        public static ObservableCollection<PerspectiveDef> Views { get; } = new ObservableCollection<PerspectiveDef> { MakeMain() };

        /// <summary>
        /// Live tabs keyed by PerspectiveDef.Id; entries can be closed tabs until Forget or a
        /// reload removes them.
        /// </summary>
        private static readonly Dictionary<string, Persp3DTabUC> _tabs = new Dictionary<string, Persp3DTabUC>();

        internal static List<Persp3DTabUC> OpenTabs => _tabs.Values.Where(u => !u.IsClosed).ToList();

        /// <summary>
        /// True only when a database is attached and its perspective row loaded without error.
        /// </summary>
        internal static bool Loaded => _db != null && _loadOk;

        private static PerspectiveDef MakeMain() => new PerspectiveDef { Id = "main", Name = "3D View" };

        private static void Trace(string s) => PlanViewService.Trace("[Phối cảnh] " + s);

        /// <summary>
        /// Subscribes once to CoordFrameService.Changed so every change re-checks the database,
        /// then checks it now. Handler exceptions are swallowed so a failed reload cannot break the
        /// event's other listeners.
        /// </summary>
        public static void EnsureWatching()
        {
            if (!_hooked)
            {
                _hooked = true;
                try
                {
                    CoordFrameService.Instance.Changed += () =>
                    {
                        try { EnsureProject(); } catch (Exception) { }
                    };
                }
                catch (Exception) { }
            }
            EnsureProject();
        }

        /// <summary>
        /// Reloads state only when AnimSceneStore returns a different context than the one already
        /// held; the same reference returns at once. On change it closes every live tab, drops all
        /// non-main views, clears the main section and marks loading unfinished before reading the
        /// new row. With no database, Views ends with only the main entry and _loadOk stays false.
        /// </summary>
        private static void EnsureProject()
        {
            var db = AnimSceneStore.TryGetDb();
            if (ReferenceEquals(db, _db)) return;
            _db = db;

            foreach (var tab in _tabs.Values.ToList())
            {
                try { CloseTab(tab); } catch (Exception) { }
            }
            _tabs.Clear();

            // Reuses the existing main object rather than making a new one, so anything bound to
            // it keeps the same instance.
            var main = Views.FirstOrDefault(v => v.IsMain) ?? MakeMain();
            main.Section = "";
            Views.Clear();
            Views.Add(main);
            _loadOk = false;
            if (db == null) return;

            try
            {
                string json = Load(db);
                // A missing or blank row is a valid empty project: loading counts as successful
                // and the main view gets an empty section applied.
                if (string.IsNullOrWhiteSpace(json))
                {
                    _loadOk = true;
                    ApplyMainSectionSoon();
                    return;
                }

                // Parse failure throws into the outer catch and leaves _loadOk false; a root that
                // parses but is not an object gives root null, which also leaves _loadOk false
                // below.
                var root = JsonNode.Parse(json) as JsonObject;
                if (root?["main"] is JsonObject mainNode && mainNode["section"] is JsonObject mainSection)
                    main.Section = mainSection.ToJsonString();
                // Called before the views array is checked, so the main section is applied even
                // when the document has no views list.
                ApplyMainSectionSoon();

                if (!(root?["views"] is JsonArray list))
                {
                    _loadOk = root != null;
                    return;
                }

                foreach (var node in list)
                {
                    if (!(node is JsonObject item)) continue;
                    string id = Str(item, "id");
                    // Skips blank ids, the reserved id "main" and repeated ids, so the first
                    // occurrence of an id wins.
                    if (string.IsNullOrWhiteSpace(id) || id == "main" || Views.Any(v => v.Id == id)) continue;

                    var def = new PerspectiveDef { Id = id };
                    def.Name = string.IsNullOrWhiteSpace(Str(item, "name")) ? "Phối cảnh" : Str(item, "name");
                    def.Camera = (item["camera"] as JsonObject)?.ToJsonString() ?? "";
                    def.Env = (item["env"] as JsonObject)?.ToJsonString() ?? "";
                    def.Section = (item["section"] as JsonObject)?.ToJsonString() ?? "";

                    // A view counts as locked only when lock.cam is an object and lock.on is the
                    // boolean true; when locked, its camera is forced to the locked camera so the
                    // stored free camera is ignored.
                    if (item["lock"] is JsonObject lockNode)
                    {
                        def.LockCamera = (lockNode["cam"] as JsonObject)?.ToJsonString() ?? "";
                        def.Locked = def.LockCamera.Length > 0
                            && lockNode["on"] is JsonValue onValue
                            && onValue.TryGetValue(out bool isOn) && isOn;
                        if (def.Locked) def.Camera = def.LockCamera;
                    }

                    // Crop is normalized on load, so an out-of-range frame size is dropped to ""
                    // rather than kept.
                    def.Crop = item["crop"] is JsonObject crop ? NormCrop(crop.ToJsonString()) : "";
                    def.Summary = Describe(def.Env);
                    Views.Add(def);
                }

                _loadOk = true;
                Trace("Đọc " + (Views.Count - 1) + " phối cảnh của dự án");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the string value of key k, or "" when the key is missing, null, not a JSON
        /// string, or reading throws.
        /// </summary>
        private static string Str(JsonObject o, string k)
        {
            try
            {
                return o[k] is JsonValue value && value.TryGetValue(out string s) ? s : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Creates the table if needed, skipping the SQL when this exact context was already
        /// prepared.
        /// </summary>
        private static void EnsureTable(EstimateDbContext db)
        {
            if (_ensured != null && _ensured.TryGetTarget(out var known) && ReferenceEquals(known, db)) return;
            db.Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS b3d_View3D (
                    Id         TEXT NOT NULL PRIMARY KEY,
                    Json       TEXT NOT NULL DEFAULT '',
                    UpdatedAt  TEXT NOT NULL DEFAULT ''
                );");
            _ensured = new WeakReference<EstimateDbContext>(db);
        }

        /// <summary>
        /// EF Core's SqlQueryRaw for a scalar type reads a column named Value, hence the alias; no
        /// row gives "".
        /// </summary>
        private static string Load(EstimateDbContext db)
        {
            EnsureTable(db);
            return db.Database
                .SqlQueryRaw<string>("SELECT Json AS Value FROM b3d_View3D WHERE Id = {0}", RowId)
                .AsEnumerable()
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Serializes all non-main views plus the main section and upserts the single row.
        /// EnsureProject runs first, so if the database changed since the last call the write goes
        /// to the new database with the freshly reloaded list. Exceptions are swallowed, so a
        /// failed write leaves memory and database out of step with no signal.
        /// </summary>
        private static void Save(bool markDirty)
        {
            EnsureProject();
            var db = _db;
            if (db == null) return;

            try
            {
                var list = new JsonArray();
                // Each property is written only when it parses as a JSON object; blank or invalid
                // values are omitted and read back as "" on the next load.
                foreach (var view in Views.Where(v => !v.IsMain))
                {
                    var item = new JsonObject { ["id"] = view.Id, ["name"] = view.Name };

                    var cam = TryObj(view.Camera);
                    if (cam != null) item["camera"] = cam;

                    var env = TryObj(view.Env);
                    if (env != null) item["env"] = env;

                    var section = TryObj(view.Section);
                    if (section != null) item["section"] = section;

                    var lockCam = TryObj(view.LockCamera);
                    // The lock entry is present whenever a lock camera exists, with on taken from
                    // Locked, so an unlocked view still keeps its saved orientation.
                    if (lockCam != null) item["lock"] = new JsonObject { ["on"] = view.Locked, ["cam"] = lockCam };

                    var crop = TryObj(view.Crop);
                    if (crop != null) item["crop"] = crop;

                    list.Add(item);
                }

                var root = new JsonObject { ["format"] = Format, ["views"] = list };

                var main = Views.FirstOrDefault(v => v.IsMain);
                if (main != null)
                {
                    var mainSection = TryObj(main.Section);
                    if (mainSection != null) root["main"] = new JsonObject { ["section"] = mainSection };
                }

                EnsureTable(db);
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // Upsert on the Id primary key: the first save inserts the row, later saves
                // replace Json and UpdatedAt in place.
                db.Database.ExecuteSqlRaw(
                    "INSERT INTO b3d_View3D (Id, Json, UpdatedAt) VALUES ({0}, {1}, {2}) ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
                    RowId, root.ToJsonString(), now);

                // Camera moves pass false here through SaveSoon, so they are stored without
                // flagging the project as modified.
                if (markDirty)
                {
                    try { ProjectContext.Current?.MarkDirty(); } catch { }
                }
                PlanViewService.PerspPushSoon();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Ordinal, case-sensitive id match; null or empty id returns null.
        /// </summary>
        public static PerspectiveDef Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Views.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.Ordinal));
        }

        /// <summary>
        /// Adds a new view at the end of the list, saves immediately, then starts copying
        /// visibility/graphics from the main "3d" settings without awaiting it. Returns null when
        /// no project is loaded. Camera, env and section are kept only if they parse as JSON
        /// objects. A name that clashes ignoring case gets a numbered suffix, for example "Front"
        /// when "front" exists becomes "Front (2)", or "Front (3)" if that is taken too; a blank
        /// name gets the next free "Phối cảnh N".
        /// </summary>
        public static PerspectiveDef Create(string name, string cam, string env, string sec = null, string crop = null)
        {
            EnsureWatching();
            if (_db == null || !_loadOk) return null;

            var def = new PerspectiveDef
            {
                Id = NewId(),
                Name = string.IsNullOrWhiteSpace(name)
                    ? NextName()
                    : Views.Any(v => string.Equals(v.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase))
                        ? NextName(name.Trim())
                        : name.Trim(),
                Camera = TryObj(cam) != null ? cam : "",
                Env = TryObj(env) != null ? env : "",
                Section = TryObj(sec) != null ? sec : "",
                Crop = NormCrop(crop)
            };
            def.Summary = Describe(def.Env);
            Views.Add(def);
            Save(true);
            _ = VgCopyAsync(null, def);
            Trace("Tạo " + def.Name);
            return def;
        }

        /// <summary>
        /// Shared JSON gate: null for blank text, text over 40000 characters, unparseable text, or
        /// JSON that is not an object.
        /// </summary>
        private static JsonObject TryObj(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > 40000) return null;
            try
            {
                return JsonNode.Parse(json) as JsonObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Debounces saves: each call restarts a 1.5 second timer, so a burst of calls ends in one
        /// Save. The dirty request is OR-ed in, so if any call in the burst asked to mark the
        /// project dirty, the final Save does.
        /// </summary>
        private static void SaveSoon(bool markDirty = false)
        {
            try
            {
                _saveDirty |= markDirty;
                if (_saveTimer == null)
                {
                    _saveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1.5) };
                    // Stops the timer first so the tick fires only once, and reads and clears the
                    // flag before saving so a SaveSoon issued during Save starts a fresh cycle.
                    _saveTimer.Tick += (_, _) =>
                    {
                        _saveTimer.Stop();
                        bool dirty = _saveDirty;
                        _saveDirty = false;
                        Save(dirty);
                    };
                }
                _saveTimer.Stop();
                _saveTimer.Start();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds a one-line summary of an environment snapshot: time, optional date and a sky
        /// description. Invalid JSON gives "", and env.on not equal to true gives the fixed "off"
        /// text. Example: hour 13.999 gives hh 13 and mm Round(59.94) = 60, which rolls to 14:00;
        /// hour 23.999 rolls to 24, printed as 00 by the modulo.
        /// </summary>
        public static string Describe(string envJson)
        {
            var env = TryObj(envJson);
            if (env == null) return "";

            try
            {
                if (!(env["on"] is JsonValue onValue && onValue.TryGetValue(out bool on) && on))
                    return "môi trường tắt";

                // A missing or non-numeric hour defaults to noon, which also makes a clear sky
                // read as sunny.
                double hour = env["hour"] is JsonValue hourValue && hourValue.TryGetValue(out double hv) ? hv : 12d;
                int hh = (int)Math.Floor(hour);
                int mm = (int)Math.Round((hour - hh) * 60d);
                if (mm == 60)
                {
                    hh++;
                    mm = 0;
                }

                string text = (hh % 24).ToString("00", CultureInfo.InvariantCulture) + ":" + mm.ToString("00", CultureInfo.InvariantCulture);
                if (DateTime.TryParseExact(Str(env, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    text += " ngày " + date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

                var weather = env["weather"] as JsonObject;
                double rain = weather?["rain"] is JsonValue rainValue && rainValue.TryGetValue(out double rv) ? rv : 0d;
                double cloud = weather?["cloud"] is JsonValue cloudValue && cloudValue.TryGetValue(out double cv) ? cv : 0d;
                double fogVis = weather?["fogVis"] is JsonValue fogValue && fogValue.TryGetValue(out double fv) ? fv : 0d;

                // Rain wins over cloud, and cloud over clear; the sunny wording applies only from
                // 6 to 18 inclusive. Example: rain 0, cloud 0.2, hour 18.5 falls through to the
                // clear-night wording.
                string sky = rain > 0.55 ? "mưa to"
                    : rain > 0.2 ? "mưa"
                    : rain > 0.001 ? "mưa nhỏ"
                    : cloud > 0.7 ? "nhiều mây"
                    : cloud > 0.3 ? "có mây"
                    : hour >= 6d && hour <= 18d ? "nắng"
                    : "trời quang";
                // Fog is appended only for a positive visibility below 2000; 0 or a missing value
                // means no fog.
                if (fogVis > 0d && fogVis < 2000d) sky += ", sương mù";

                return text + ", " + sky;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs a script on the primary 3D viewer and returns its JSON-encoded result, or null when
        /// there is no viewer, the call throws, or the result is empty or the literal "null".
        /// </summary>
        private static async Task<string> PrimaryEvalAsync(string js)
        {
            try
            {
                var core = IfcViewerPanel.Current?.Viewer?.CoreWebView2;
                if (core == null) return null;
                string result = await core.ExecuteScriptAsync(js);
                return string.IsNullOrEmpty(result) || result == "null" ? null : result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a JSON-encoded script result into usable text: an object gives its raw JSON, a
        /// string gives the decoded string (for pages that return JSON already serialized), and
        /// anything else or a parse failure gives null.
        /// </summary>
        internal static string Unwrap(string r)
        {
            if (string.IsNullOrEmpty(r)) return null;
            try
            {
                using var doc = JsonDocument.Parse(r);
                switch (doc.RootElement.ValueKind)
                {
                    case JsonValueKind.Object: return doc.RootElement.GetRawText();
                    case JsonValueKind.String: return doc.RootElement.GetString();
                    default: return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the current camera and environment for a view. The main view reads the primary
        /// viewer, with "" when unavailable; a non-main view with a ready live tab reads its page
        /// and falls back per field to the stored value; otherwise the stored values are returned.
        /// </summary>
        private static async Task<(string, string)> CurrentStateAsync(PerspectiveDef src)
        {
            if (src.IsMain)
            {
                string mainCam = Unwrap(await PrimaryEvalAsync(CamStateJs)) ?? "";
                string mainEnv = Unwrap(await PrimaryEvalAsync(EnvSnapshotJs)) ?? "";
                return (mainCam, mainEnv);
            }

            if (_tabs.TryGetValue(src.Id, out var tab) && !tab.IsClosed)
            {
                var host = LiveViewService.HostOf(tab);
                if (host != null && host.Ready)
                {
                    string cam = Unwrap(await host.EvalAsync(CamStateJs)) ?? src.Camera;
                    string env = Unwrap(await host.EvalAsync(EnvSnapshotJs)) ?? src.Env;
                    return (cam, env);
                }
            }
            return (src.Camera, src.Env);
        }

        /// <summary>
        /// Like CurrentStateAsync for the section, except that a live page returning no valid
        /// section yields "" rather than the stored section.
        /// </summary>
        private static async Task<string> CurrentSectionAsync(PerspectiveDef src)
        {
            if (src.IsMain)
            {
                string mainSection = Unwrap(await PrimaryEvalAsync(SectionSaveJs));
                return TryObj(mainSection) != null ? mainSection : "";
            }

            if (_tabs.TryGetValue(src.Id, out var tab) && !tab.IsClosed)
            {
                var host = LiveViewService.HostOf(tab);
                if (host != null && host.Ready)
                {
                    string section = Unwrap(await host.EvalAsync(SectionSaveJs));
                    return TryObj(section) != null ? section : "";
                }
            }
            return src.Section;
        }

        /// <summary>
        /// Section text for embedding in a script call: the JSON itself when valid, otherwise the
        /// JS literal null.
        /// </summary>
        internal static string SectionArg(string s) => TryObj(s) == null ? "null" : s;

        /// <summary>
        /// Records a section reported by a page; null d means the main view. Non-main views must
        /// still be in Views, so reports from a deleted view are dropped. Invalid JSON is stored as
        /// "", unchanged values are ignored, and the save is debounced but marks the project dirty.
        /// </summary>
        internal static void OnSectionChanged(PerspectiveDef d, string secJson)
        {
            EnsureProject();
            if (_db == null || !_loadOk) return;
            if (d == null) d = Views.FirstOrDefault(v => v.IsMain);
            if (d == null || (!d.IsMain && !Views.Contains(d))) return;

            string section = TryObj(secJson) != null ? secJson : "";
            if (section == d.Section) return;
            d.Section = section;
            SaveSoon(true);
        }

        /// <summary>
        /// Keeps trying to push the main section into the primary viewer until its page accepts it:
        /// first after 300 ms, then every second, at most 30 attempts. A newer call bumps
        /// _mainSecSeq, making this loop return at its next check so only the latest section is
        /// applied.
        /// </summary>
        private static async void ApplyMainSectionSoon()
        {
            int seq = ++_mainSecSeq;
            try
            {
                for (int i = 0; i < 30 && seq == _mainSecSeq; i++)
                {
                    await Task.Delay(i == 0 ? 300 : 1000);
                    if (seq != _mainSecSeq) return;

                    var main = Views.FirstOrDefault(v => v.IsMain);
                    if (main == null) return;

                    // The comma expression makes the page return true only when section.load
                    // exists and was called; a page not yet loaded returns null and the loop
                    // retries.
                    string result = await PrimaryEvalAsync(
                        "(window.bim4d && window.bim4d.section && window.bim4d.section.load) ? (window.bim4d.section.load("
                        + SectionArg(main.Section) + "), true) : null");
                    if (result == "true")
                    {
                        Trace("Đặt mặt cắt của 3D View" + (main.Section.Length > 0 ? "" : " (không cắt)"));
                        return;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// An id of "p" plus the first 10 hex digits of a new GUID, 11 characters in all.
        /// </summary>
        private static string NewId() => "p" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Finds the first unused name, comparing case-insensitively in the current culture. With a
        /// base name it tries "base (2)", "base (3)" and so on; without one it tries "Phối cảnh 1",
        /// "Phối cảnh 2" and so on.
        /// </summary>
        private static string NextName(string baseName = null)
        {
            if (!string.IsNullOrWhiteSpace(baseName))
            {
                for (int i = 2; ; i++)
                {
                    string candidate = baseName + " (" + i + ")";
                    if (!Views.Any(v => string.Equals(v.Name, candidate, StringComparison.CurrentCultureIgnoreCase)))
                        return candidate;
                }
            }

            for (int i = 1; ; i++)
            {
                string candidate = "Phối cảnh " + i;
                if (!Views.Any(v => string.Equals(v.Name, candidate, StringComparison.CurrentCultureIgnoreCase)))
                    return candidate;
            }
        }

        /// <summary>
        /// Copies a view, reading its live camera, environment and section first so the copy
        /// matches what is on screen rather than what was last saved. The copy keeps the crop and
        /// lock settings, with the lock kept only if its camera parses, and is inserted right after
        /// a non-main source or appended for the main one. After saving, visibility/graphics is
        /// copied and awaited, then phase settings. An explicit name is only trimmed and may
        /// duplicate an existing name.
        /// </summary>
        public static async Task<PerspectiveDef> DuplicateAsync(PerspectiveDef src, string name = null)
        {
            EnsureWatching();
            if (src == null || _db == null || !_loadOk) return null;

            var (cam, env) = await CurrentStateAsync(src);
            string section = await CurrentSectionAsync(src);

            var def = new PerspectiveDef
            {
                Id = NewId(),
                Name = string.IsNullOrWhiteSpace(name)
                    ? (src.IsMain ? NextName() : NextName(src.Name))
                    : name.Trim(),
                Camera = TryObj(cam) != null ? cam : "",
                Env = TryObj(env) != null ? env : "",
                Section = TryObj(section) != null ? section : "",
                Crop = NormCrop(src.Crop),
                LockCamera = src.LockCamera,
                Locked = src.Locked && TryObj(src.LockCamera) != null
            };
            if (def.Locked) def.Camera = def.LockCamera;
            def.Summary = Describe(def.Env);

            int index = Views.IndexOf(src);
            if (index < 0 || src.IsMain) Views.Add(def);
            else Views.Insert(index + 1, def);

            Save(true);
            await VgCopyAsync(src, def);
            PhaseCopy(src, def);
            Trace("Nhân bản " + src.Name + " thành " + def.Name);
            return def;
        }

        /// <summary>
        /// Renaming is refused for the main view and blank names; uniqueness is not checked. An
        /// open tab is told so it can update its title.
        /// </summary>
        public static void Rename(PerspectiveDef d, string name)
        {
            if (d == null || d.IsMain || string.IsNullOrWhiteSpace(name)) return;
            d.Name = name.Trim();
            if (_tabs.TryGetValue(d.Id, out var tab) && !tab.IsClosed) tab.OnRenamed();
            Save(true);
        }

        /// <summary>
        /// Removes a view everywhere: closes its tab, drops it from the list, saves, removes it
        /// from sheets and clears its phase and visibility/graphics state. The main view cannot be
        /// deleted.
        /// </summary>
        public static void Delete(PerspectiveDef d)
        {
            if (d == null || d.IsMain) return;
            if (_tabs.TryGetValue(d.Id, out var tab))
            {
                try { CloseTab(tab); } catch { }
                _tabs.Remove(d.Id);
            }
            Views.Remove(d);
            Save(true);
            PlanViewService.PerspRemoveFromSheets(d.Id);
            VgForget(d);
        }

        /// <summary>
        /// Key used for visibility/graphics and phase settings; the main view always uses "3d".
        /// </summary>
        internal static string VgKey(PerspectiveDef d) => d.IsMain ? "3d" : d.Key;

        /// <summary>
        /// Builds a script that sends the page the load flag and the id and name of every non-main
        /// view, e.g. {"loaded":true,"views":[{"id":"p…","name":"…"}]}. It returns null if the page
        /// lacks the vg.persp API.
        /// </summary>
        internal static string VgSyncExpr()
        {
            var views = Views.Where(v => !v.IsMain).Select(v => new { id = v.Id, name = v.Name }).ToList();
            return "(function(){ var p = window.bim4d && window.bim4d.vg && window.bim4d.vg.persp; return p ? p.sync("
                + JsonSerializer.Serialize(new { loaded = Loaded, views })
                + ") : null; })()";
        }

        /// <summary>
        /// Picks the WebView2 that holds a view's visibility/graphics state: its own ready,
        /// undisposed live tab when one exists, otherwise the primary viewer. Returns null when
        /// neither is available.
        /// </summary>
        private static CoreWebView2 VgCore(PerspectiveDef d)
        {
            try
            {
                if (d != null && !d.IsMain && _tabs.TryGetValue(d.Id, out var tab) && !tab.IsClosed)
                {
                    var host = LiveViewService.HostOf(tab);
                    if (host != null && host.Ready && !host.Disposed && host.Core != null)
                        return host.Core;
                }
            }
            catch (Exception) { }

            var panel = IfcViewerPanel.Current;
            if (panel == null) return null;
            var viewer = panel.Viewer;
            if (viewer == null) return null;
            return viewer.CoreWebView2;
        }

        /// <summary>
        /// Script fragment, used inside scripts that have bound v to window.bim4d.vg, that selects
        /// the current project before any per-view operation.
        /// </summary>
        private static string VgProjectJs() => "v.project(" + JsonSerializer.Serialize(PlanViewService.ProjectKeyPublic()) + ");";

        /// <summary>
        /// Asks the page to copy visibility/graphics settings from the source key to d.Key, on the
        /// source view's page when it has a live tab. A null source copies from the main "3d" key.
        /// Results other than true are only traced.
        /// </summary>
        private static async Task VgCopyAsync(PerspectiveDef src, PerspectiveDef d)
        {
            try
            {
                if (d == null || d.IsMain) return;
                var core = VgCore(src);
                if (core == null) return;

                string from = src == null ? "3d" : VgKey(src);
                string result = await core.ExecuteScriptAsync(
                    "(function(){ var v = window.bim4d && window.bim4d.vg; if (!v || !v.persp) return null; "
                    + VgProjectJs() + " return v.persp.copy("
                    + JsonSerializer.Serialize(from) + "," + JsonSerializer.Serialize(d.Key) + "); })()");
                if (result != "true")
                    Trace("Chép VG từ " + from + " sang " + d.Name + ": trang trả " + result);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies phase and filter from the source: the global 3D phase for the main view,
        /// otherwise the source's own per-key setting. Nothing is written when the source has no
        /// phase, so the copy then keeps whatever default applies.
        /// </summary>
        private static void PhaseCopy(PerspectiveDef src, PerspectiveDef d)
        {
            try
            {
                string phaseId, filterId;
                if (src.IsMain)
                {
                    phaseId = PhaseView3D.Instance.PhaseId;
                    filterId = PhaseView3D.Instance.FilterId;
                }
                else
                {
                    var own = PhaseViews2D.GetOwn(src.Key);
                    phaseId = own?.PhaseId ?? "";
                    filterId = own?.FilterId ?? "";
                }
                if (!string.IsNullOrEmpty(phaseId)) PhaseViews2D.Set(d.Key, phaseId, filterId);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears the view's own phase setting, then asks the primary viewer's page to remove its
        /// visibility/graphics entry. async void: the caller does not wait, and all errors are
        /// swallowed.
        /// </summary>
        private static async void VgForget(PerspectiveDef d)
        {
            try
            {
                if (PhaseViews2D.GetOwn(d.Key) != null) PhaseViews2D.Set(d.Key, null, null);
            }
            catch (Exception) { }

            try
            {
                var core = IfcViewerPanel.Current?.Viewer?.CoreWebView2;
                if (core == null) return;
                await core.ExecuteScriptAsync(
                    "(function(){ var v = window.bim4d && window.bim4d.vg; if (!v || !v.persp) return null; "
                    + VgProjectJs() + " return v.persp.remove(" + JsonSerializer.Serialize(d.Key) + "); })()");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Prepares a live tab's page for a view. It polls up to 40 times at 250 ms (about 10
        /// seconds) for the page globals, stopping early if the host is disposed. It then ensures
        /// the plan store, treating failure as a traced warning, and finally selects the project,
        /// syncs the view list and activates this view's key. The last call returns a promise,
        /// hence PageCall with a timeout instead of ExecuteScriptAsync.
        /// </summary>
        internal static async Task VgEnterAsync(LiveViewHost h, PerspectiveDef d)
        {
            try
            {
                var core = h?.Core;
                if (core == null || d == null || d.IsMain) return;

                for (int k = 0; k < 40; k++)
                {
                    if (await h.EvalAsync("!!(window.BeltarixStore && window.bim4d && window.bim4d.vg)") == "true") break;
                    await Task.Delay(250);
                    if (h.Disposed) return;
                }

                string projectKey = PlanViewService.ProjectKeyPublic();
                try
                {
                    await PlanStore.EnsureAsync(core, projectKey);
                }
                catch (Exception ex)
                {
                    Trace("Kho bản vẽ cho phối cảnh " + d.Name + ": " + ex.Message);
                }

                var result = await PageCall.CallAsync(core,
                    "(function(){ var v = window.bim4d && window.bim4d.vg; if (!v) return false; "
                    + VgProjectJs() + " " + VgSyncExpr() + "; return v.setActive("
                    + JsonSerializer.Serialize(d.Key) + ").then(function(){ return true; }); })()", 20000);
                if (result?.ValueKind != JsonValueKind.True)
                    Trace("Áp VG của " + d.Name + ": trang chưa trả lời");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens the visibility/graphics window for a view. The main view goes through the shared
        /// plan dialog with key "3d"; others need a page with the vg.persp API and the current
        /// project selected first, otherwise a notice is shown.
        /// </summary>
        public static async void OpenVg(PerspectiveDef d)
        {
            try
            {
                if (d == null) return;
                if (d.IsMain)
                {
                    PlanViewService.OpenVisibilityGraphics("3d");
                    return;
                }

                EnsureWatching();
                var core = VgCore(d);
                if (core == null)
                {
                    BTMessage.Show("Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.", MessageInfo.Information, MessageButtons.OK, "Visibility/Graphics", null, MessageResult.None);
                    return;
                }

                string ready = await core.ExecuteScriptAsync(
                    "(function(){ var v = window.bim4d && window.bim4d.vg; if (!v || !v.persp) return false; "
                    + VgProjectJs() + " return true; })()");
                if (ready != "true")
                {
                    BTMessage.Show("Vùng 3D chưa sẵn sàng, thử lại sau giây lát.", MessageInfo.Information, MessageButtons.OK, "Visibility/Graphics", null, MessageResult.None);
                    return;
                }

                VgWIN.Open(core, d.Key, null);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stores a camera reported by the page. It is ignored for the main view, locked views,
        /// empty, unchanged or invalid JSON, and saved through the debounce without marking the
        /// project dirty.
        /// </summary>
        internal static void OnCameraChanged(PerspectiveDef d, string camJson)
        {
            if (d == null || d.IsMain || d.Locked || string.IsNullOrEmpty(camJson) || camJson == d.Camera) return;
            if (TryObj(camJson) == null) return;
            d.Camera = camJson;
            SaveSoon(false);
        }

        /// <summary>
        /// Builds the script that sets the page's view frame. The lock entry is included only when
        /// the view is locked and its lock camera parses, and crop only when valid, so an unlocked
        /// view without crop sends {}.
        /// </summary>
        internal static string ViewFrameCall(PerspectiveDef d)
        {
            var frame = new JsonObject();
            if (d.Locked)
            {
                var lockCam = TryObj(d.LockCamera);
                if (lockCam != null) frame["lock"] = new JsonObject { ["on"] = true, ["cam"] = lockCam };
            }
            var crop = TryObj(d.Crop);
            if (crop != null) frame["crop"] = crop;
            return "(window.bim4d && window.bim4d.viewFrame) ? (window.bim4d.viewFrame.set(" + frame.ToJsonString() + "), true) : null";
        }

        /// <summary>
        /// Sends the frame to the view's live tab if ready and notifies the tab even if the script
        /// failed. The property panel hint is raised in every case.
        /// </summary>
        private static async Task PushViewFrameAsync(PerspectiveDef d)
        {
            if (_tabs.TryGetValue(d.Id, out var uc) && !uc.IsClosed)
            {
                try
                {
                    var host = LiveViewService.HostOf(uc);
                    if (host != null && host.Ready) await host.EvalAsync(ViewFrameCall(d));
                }
                catch (Exception) { }
                uc.OnViewStateChanged();
            }
            try { PropsBridge.RaiseViewHint(); } catch { }
        }

        /// <summary>
        /// Takes the camera from the live tab, or the stored one if that is invalid, and makes it
        /// both the current and the locked camera. Returns false when the view is main, not loaded
        /// or not in the list, or when no valid camera exists.
        /// </summary>
        public static async Task<bool> SaveOrientationAndLockAsync(PerspectiveDef d)
        {
            EnsureProject();
            if (d == null || d.IsMain || _db == null || !_loadOk || !Views.Contains(d)) return false;

            string cam = (await CurrentStateAsync(d)).Item1;
            if (TryObj(cam) == null) cam = d.Camera;
            if (TryObj(cam) == null) return false;

            d.Camera = cam;
            d.LockCamera = cam;
            d.Locked = true;
            Save(true);
            Trace("Khoá góc nhìn " + d.Name);
            await PushViewFrameAsync(d);
            return true;
        }

        /// <summary>
        /// Snaps back to the saved locked camera and locks again; requires a valid saved lock
        /// camera.
        /// </summary>
        public static async Task<bool> RestoreOrientationAndLockAsync(PerspectiveDef d)
        {
            EnsureProject();
            if (d == null || d.IsMain || _db == null || !_loadOk || !Views.Contains(d) || TryObj(d.LockCamera) == null) return false;

            d.Camera = d.LockCamera;
            d.Locked = true;
            Save(true);
            Trace("Về góc nhìn đã lưu và khoá " + d.Name);
            await PushViewFrameAsync(d);
            return true;
        }

        /// <summary>
        /// Only clears the flag; LockCamera is kept so RestoreOrientationAndLockAsync can lock
        /// again later.
        /// </summary>
        public static async Task UnlockAsync(PerspectiveDef d)
        {
            EnsureProject();
            if (d == null || d.IsMain || !d.Locked || _db == null || !_loadOk) return;

            d.Locked = false;
            Save(true);
            Trace("Mở khoá góc nhìn " + d.Name);
            await PushViewFrameAsync(d);
        }

        /// <summary>
        /// Returns a canonical crop JSON, or "" when invalid. fw and fh must lie strictly between 1
        /// and 5000, and the negated comparisons also reject NaN. c must be four finite numbers
        /// whose width and height are at least 0.001, otherwise the full rectangle 0,0,1,1 is used;
        /// values are not clamped to 0..1. Example: fw 180, fh 112.5, c [0.1,0.2,0.6,0.9] keeps c,
        /// and on and show default to true.
        /// </summary>
        internal static string NormCrop(string json)
        {
            var crop = TryObj(json);
            if (crop == null) return "";

            double fw = NumOr(crop["fw"], 0d);
            double fh = NumOr(crop["fh"], 0d);
            if (!(fw > 1d) || !(fw < 5000d) || !(fh > 1d) || !(fh < 5000d)) return "";

            double[] rect = { 0d, 0d, 1d, 1d };
            if (crop["c"] is JsonArray corners && corners.Count == 4)
            {
                double[] values = corners.Select(x => NumOr(x, double.NaN)).ToArray();
                if (values.All(double.IsFinite) && values[2] - values[0] >= 0.001 && values[3] - values[1] >= 0.001)
                    rect = values;
            }

            var rounded = new JsonArray();
            foreach (double v in rect) rounded.Add(JsonValue.Create(Math.Round(v, 5)));

            return new JsonObject
            {
                ["on"] = BoolOr(crop["on"], true),
                ["show"] = BoolOr(crop["show"], true),
                ["fw"] = Math.Round(fw, 2),
                ["fh"] = Math.Round(fh, 2),
                ["c"] = rounded
            }.ToJsonString();
        }

        /// <summary>
        /// Reports crop flags and the visible size in frame units: the crop rectangle times the
        /// frame size when on, else the full frame. Example: fw 180, fh 112.5, c [0.1,0.2,0.6,0.9]
        /// with on gives w = 0.5 × 180 = 90 and h = 0.7 × 112.5 = 78.75. Returns false with zeros
        /// when there is no valid crop.
        /// </summary>
        public static bool CropInfo(PerspectiveDef d, out bool on, out bool show, out double w, out double h)
        {
            on = show = false;
            w = h = 0d;
            var crop = TryObj(NormCrop(d?.Crop));
            if (crop == null) return false;

            try
            {
                on = crop["on"].GetValue<bool>();
                show = crop["show"].GetValue<bool>();
                double fw = crop["fw"].GetValue<double>();
                double fh = crop["fh"].GetValue<double>();
                double[] c = crop["c"].AsArray().Select(x => x.GetValue<double>()).ToArray();
                w = on ? (c[2] - c[0]) * fw : fw;
                h = on ? (c[3] - c[1]) * fh : fh;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores a normalized crop and saves at once; invalid or unchanged crops are ignored. A
        /// change made in code is pushed to the page as a new frame, while a change that came from
        /// the page skips the push and only notifies the tab and property panel.
        /// </summary>
        public static void SetCrop(PerspectiveDef d, string json, bool fromPage)
        {
            EnsureProject();
            if (d == null || d.IsMain || _db == null || !_loadOk || !Views.Contains(d)) return;

            string crop = NormCrop(json);
            if (crop.Length == 0 || crop == d.Crop) return;
            d.Crop = crop;
            Save(true);

            if (!fromPage)
            {
                _ = PushViewFrameAsync(d);
                return;
            }

            if (_tabs.TryGetValue(d.Id, out var tab) && !tab.IsClosed) tab.OnViewStateChanged();
            try { PropsBridge.RaiseViewHint(); } catch { }
        }

        /// <summary>
        /// Changes the crop on/show flags, first creating a default crop if the view has none: 180
        /// wide, with height 180 divided by the aspect ratio. Aspects outside 0.2 to 6 fall back to
        /// 1.6, giving fh 112.5; aspect 16/9 gives 101.25. The result goes through SetCrop as a
        /// code change.
        /// </summary>
        public static void SetCropFlags(PerspectiveDef d, bool? cropOn, bool? show, double aspect)
        {
            if (d == null || d.IsMain) return;

            var crop = TryObj(NormCrop(d.Crop));
            if (crop == null)
            {
                double ratio = aspect > 0.2 && aspect < 6d ? aspect : 1.6;
                crop = new JsonObject
                {
                    ["on"] = true,
                    ["show"] = true,
                    ["fw"] = 180d,
                    ["fh"] = Math.Round(180d / ratio, 2),
                    ["c"] = new JsonArray(0d, 0d, 1d, 1d)
                };
            }
            if (cropOn.HasValue) crop["on"] = cropOn.Value;
            if (show.HasValue) crop["show"] = show.Value;
            SetCrop(d, crop.ToJsonString(), false);
        }

        /// <summary>
        /// Stores a new environment, refreshes the summary and saves immediately with the project
        /// marked dirty. Main, empty, unchanged and invalid values are ignored.
        /// </summary>
        internal static void OnEnvChanged(PerspectiveDef d, string envJson)
        {
            if (d == null || d.IsMain || string.IsNullOrEmpty(envJson) || envJson == d.Env) return;
            if (TryObj(envJson) == null) return;
            d.Env = envJson;
            d.Summary = Describe(envJson);
            Save(true);
        }

        /// <summary>
        /// Opens a view and returns success with an optional message to show. The main view just
        /// brings up the viewer tab. Other views need the primary viewer to exist, then reuse an
        /// open tab (shown or floated), or open a new live tab when LiveViewService allows it, or
        /// else fall back to showing the view on the primary viewer.
        /// </summary>
        public static async Task<(bool, string)> OpenAsync(PerspectiveDef d, bool window = false)
        {
            EnsureWatching();
            if (d == null) return (false, null);

            var vm = MainVM.Instance;
            if (vm == null) return (false, "Chưa có cửa sổ chính.");

            if (d.IsMain)
            {
                vm.RequestShowViewerTab();
                return (true, null);
            }

            if (IfcViewerPanel.Current?.Viewer?.CoreWebView2 == null)
                return (false, "Vùng 3D chưa sẵn sàng. Mở tab 3D View rồi thử lại.");

            if (_tabs.TryGetValue(d.Id, out var existing) && !existing.IsClosed)
            {
                if (window) FloatTab(existing);
                else ShowTab(existing);
                return (true, null);
            }

            bool canLive;
            try
            {
                canLive = await LiveViewService.CanOpenLiveAsync(d.Key);
            }
            catch (Exception ex)
            {
                Trace("Xét khung riêng lỗi: " + ex.Message);
                canLive = false;
            }

            // Checked again after the await because another call may have opened this view's tab
            // meanwhile; without it the view would get two tabs.
            if (_tabs.TryGetValue(d.Id, out var opened) && !opened.IsClosed)
            {
                if (window) FloatTab(opened);
                else ShowTab(opened);
                return (true, null);
            }

            if (!canLive)
            {
                await ApplyOnPrimaryAsync(d);
                return (true, null);
            }

            var uc = new Persp3DTabUC(d);
            LiveViewService.Attach(uc);

            string title = d.TabTitle;
            int n = 2;
            // Adds a numbered suffix until the title is unique among editor tabs, e.g. "X (2)",
            // then "X (3)".
            while (vm.EditorTabs.Any(t => t.Title == title))
            {
                title = d.TabTitle + " (" + n + ")";
                n++;
            }
            uc.TabTitle = title;
            // Registered before the tab opens so reentrant calls and Forget find it.
            _tabs[d.Id] = uc;

            vm.OpenUserControlTab(title, () => uc);
            var tab = vm.EditorTabs.FirstOrDefault(t => ReferenceEquals(t.CustomContent, uc));
            if (tab != null)
            {
                tab.Group = "PLAN";
                uc.EditorTab = tab;
                ShowTab(uc);
            }

            if (window)
            {
                // Deferred at Background priority so the new tab is in place before it is floated.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => { FloatTab(uc); }), DispatcherPriority.Background);
            }
            return (true, null);
        }

        /// <summary>
        /// Shows a view on the shared primary viewer: brings up the tab, waits briefly, flies to
        /// the camera, then applies the environment transiently. Short delays separate these steps;
        /// invalid camera or env JSON is skipped.
        /// </summary>
        public static async Task ApplyOnPrimaryAsync(PerspectiveDef d)
        {
            if (d == null) return;

            MainVM.Instance?.RequestShowViewerTab();
            await Task.Delay(120);

            if (TryObj(d.Camera) != null)
                await PrimaryEvalAsync("(window.bim4d && window.bim4d.cam) ? (window.bim4d.cam.goTo(" + d.Camera + ", true), true) : null");

            if (TryObj(d.Env) != null)
            {
                await Task.Delay(150);
                await PrimaryEvalAsync("(window.bim4d && window.bim4d.env && window.bim4d.env.transient) ? window.bim4d.env.transient(" + d.Env + ") : null");
            }

            Trace("Xem " + d.Name + " trên 3D View");

            if (!_transientNoted)
            {
                _transientNoted = true;
                BTMessage.Show(
                    "Phối cảnh \"" + d.Name + "\" đang hiện trên 3D View (máy hoặc mô hình chưa đủ để mở thêm khung xem riêng).\n\nNgày giờ, thời tiết của phối cảnh chỉ áp tạm: chỉnh bảng Môi trường hoặc bay tới góc nhìn khác thì 3D View về lại thiết lập chung.",
                    MessageInfo.Information, MessageButtons.OK, "Phối cảnh", null, MessageResult.None);
            }
        }

        /// <summary>
        /// Brings a tab forward through the editor panel when available. Otherwise it sets
        /// ActiveTab to null and back, which raises a change even if the tab was already active.
        /// With no tab found, the control's window (such as a floated one) is activated.
        /// </summary>
        internal static void ShowTab(Persp3DTabUC uc)
        {
            var vm = MainVM.Instance;
            if (vm == null) return;

            var tab = uc.EditorTab ?? vm.EditorTabs.FirstOrDefault(t => ReferenceEquals(t.CustomContent, uc));
            if (tab == null)
            {
                try { Window.GetWindow(uc)?.Activate(); } catch { }
                return;
            }

            try
            {
                EditorPanel editor = PlanViewService.EditorPublic();
                if (editor != null)
                {
                    editor.TryShowExistingEditorTab(tab);
                    return;
                }
            }
            catch (Exception) { }

            if (vm.EditorTabs.Contains(tab))
            {
                vm.ActiveTab = null;
                vm.ActiveTab = tab;
            }
        }

        /// <summary>
        /// Floats a tab into its own window and, after layout, enlarges and repositions it to fit
        /// the work area. Returns false when no tab or editor exists or floating is refused.
        /// </summary>
        internal static bool FloatTab(Persp3DTabUC uc)
        {
            var vm = MainVM.Instance;
            var tab = uc.EditorTab ?? (vm != null ? vm.EditorTabs.FirstOrDefault(t => ReferenceEquals(t.CustomContent, uc)) : null);
            EditorPanel editor = PlanViewService.EditorPublic();
            if (tab == null || editor == null) return false;

            try
            {
                if (!editor.FloatEditorTab(tab)) return false;

                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var win = Window.GetWindow(uc);
                        if (win == null || win is MainWindow) return;

                        // Width becomes at least min(1360, work width − 60) and height at least
                        // min(860, work height − 60); on a 1920×1040 work area that is 1360×860.
                        // The window is then moved back inside the area's right and bottom edges.
                        Rect area = SystemParameters.WorkArea;
                        win.Width = Math.Max(win.Width, Math.Min(1360d, area.Width - 60d));
                        win.Height = Math.Max(win.Height, Math.Min(860d, area.Height - 60d));
                        if (win.Left + win.Width > area.Right)
                            win.Left = Math.Max(area.Left, area.Right - win.Width);
                        if (win.Top + win.Height > area.Bottom)
                            win.Top = Math.Max(area.Top, area.Bottom - win.Height);
                        win.Activate();
                    }
                    catch { }
                }), DispatcherPriority.Background);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes through the tab command when the control is in an editor tab, otherwise closes
        /// its window; either way the control is marked closed afterwards.
        /// </summary>
        internal static void CloseTab(Persp3DTabUC uc)
        {
            var vm = MainVM.Instance;
            var tab = vm != null ? vm.EditorTabs.FirstOrDefault(t => ReferenceEquals(t.CustomContent, uc)) : null;
            if (vm != null && tab != null)
            {
                vm.CloseTabCommand.Execute(tab);
            }
            else
            {
                try { Window.GetWindow(uc)?.Close(); } catch { }
            }
            uc.MarkClosed();
        }

        /// <summary>
        /// Removes every entry that points to this control; a copied key list avoids changing the
        /// dictionary while iterating it.
        /// </summary>
        internal static void Forget(Persp3DTabUC uc)
        {
            foreach (var key in _tabs.Where(kv => ReferenceEquals(kv.Value, uc)).Select(kv => kv.Key).ToList())
                _tabs.Remove(key);
        }

        /// <summary>
        /// Numeric value of a JSON node, or the fallback for missing, non-numeric, infinite or NaN
        /// values.
        /// </summary>
        internal static double NumOr(JsonNode n, double fallback)
        {
            try
            {
                return n is JsonValue value && value.TryGetValue(out double v) && double.IsFinite(v) ? v : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Boolean value of a JSON node, or the fallback when missing or not a boolean.
        /// </summary>
        internal static bool BoolOr(JsonNode n, bool fallback)
        {
            try
            {
                return n is JsonValue value && value.TryGetValue(out bool v) ? v : fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
