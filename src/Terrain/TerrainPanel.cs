/*
 * Holds the data shapes for terrain, CAD survey and excavation volume results, and a static bridge
 * that drives the JavaScript module at window.bim4d.terrain inside the viewer's WebView2. Each
 * bridge method builds a script fragment, runs it through EvalAsync, and turns the JSON text that
 * comes back into one of these classes with Read, or into null. Calls that may take long go
 * through CallPromiseAsync. It starts the JavaScript work once and then polls a global slot until
 * a result arrives or a tick limit runs out. No state is kept on the C# side. The only shared
 * state is that one temporary global per promise call, plus the WebView taken from
 * IfcViewerPanel.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvoFen.Anim4D;
using GalvoFen.Views;

namespace GalvoFen.Terrain
{
    /// <summary>
    /// Summary that cadLoad sends back after a raw CAD file is read, with per-layer counts in
    /// Layers and the layer indexes the script marks as automatic in Auto.
    /// </summary>
    public sealed class TerrainCadInfo
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public int Texts { get; set; }
        public List<TerrainCadLayer> Layers { get; set; } = new();
        public List<int> Auto { get; set; } = new();
        public int Paired { get; set; }
        public int Markers { get; set; }
        /// <summary>
        /// Starts at 1, so the value stays 1 when the returned JSON has no unit field.
        /// </summary>
        public double Unit { get; set; } = 1;
        public int Labels { get; set; }
        public int Unlabeled { get; set; }
    }
    public sealed class TerrainCadLayer
    {
        public int I { get; set; }
        public string Name { get; set; } = "";
        public string Short { get; set; } = "";
        public int Pts { get; set; }
        public int Ins { get; set; }
        public int Lin { get; set; }
        public int Fac { get; set; }
        public int Text { get; set; }
        public bool Auto { get; set; }
        public List<double> Samples { get; set; } = new();
        public int Flat { get; set; }
        public int FlatLab { get; set; }
    }
    /// <summary>
    /// Points and polyline index lists that cadPoints extracts from the chosen layers, with counts
    /// of duplicates, outliers and dropped entries and the height range ZMin to ZMax.
    /// </summary>
    public sealed class TerrainCadPoints
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public int Count { get; set; }
        public List<double[]> Points { get; set; } = new();
        public List<int[]> Lines { get; set; } = new();
        /// <summary>
        /// Created up front so the per-source counts are never null when the JSON leaves them out.
        /// </summary>
        public TerrainCadBy By { get; set; } = new();
        public int Dup { get; set; }
        public int Outliers { get; set; }
        public int Dropped { get; set; }
        public double ZMin { get; set; }
        public double ZMax { get; set; }
    }
    public sealed class TerrainCadBy
    {
        public int Pts { get; set; }
        public int Ins { get; set; }
        public int Fac { get; set; }
        public int Text { get; set; }
        public int Lin { get; set; }
    }
    /// <summary>
    /// Whole result of volumes(). Every list starts empty so callers can loop over it even when the
    /// script omits a group.
    /// </summary>
    public sealed class TerrainVolumeResult
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public int Ms { get; set; }
        public List<TerrainVolumeLayer> Layers { get; set; } = new();
        public List<TerrainPitVolume> Pits { get; set; } = new();
        public List<TerrainGradeVolume> Grades { get; set; } = new();
        public List<TerrainCoverVolume> Covers { get; set; } = new();
        public List<TerrainWallInfo> Walls { get; set; } = new();
    }
    /// <summary>
    /// Volume of a grading area at Level. Layers holds one value per soil layer, in the same order
    /// as TerrainVolumeResult.Layers.
    /// </summary>
    public sealed class TerrainGradeVolume
    {
        public bool Ok { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public double Level { get; set; }
        public double Area { get; set; }
        public double Cut { get; set; }
        public double FillSoil { get; set; }
        public double Fill { get; set; }
        public double[] Layers { get; set; } = Array.Empty<double>();
        public double K { get; set; }
        public double? Coef { get; set; }
        public double? Need { get; set; }
        public List<string> Warnings { get; set; } = new();
    }
    public sealed class TerrainCoverVolume
    {
        public bool Ok { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public double Area { get; set; }
        public double Thick { get; set; }
        public double Volume { get; set; }
    }
    /// <summary>
    /// Backfill totals for a pit: Gross, the part taken by structure in Struct, and Net. Coef and
    /// Need are nullable because the script may not supply them.
    /// </summary>
    public sealed class TerrainBackfill
    {
        public double Gross { get; set; }
        public double Struct { get; set; }
        public double Net { get; set; }
        public double K { get; set; }
        public double? Coef { get; set; }
        public double? Need { get; set; }
    }
    public sealed class TerrainVolumeLayer
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Grade { get; set; } = "";
        public string Soil { get; set; } = "";
    }
    /// <summary>
    /// Per-pit result: geometry, per-layer and total volumes, optional stages and optional
    /// sub-results. These cover backfill, prism check, digging plan and retaining wall kinds, and
    /// any of them stays null when absent from the JSON.
    /// </summary>
    public sealed class TerrainPitVolume
    {
        public bool Ok { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public double Depth { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
        public double M { get; set; }
        public bool Vertical { get; set; }
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public double SlopeArea { get; set; }
        public double WallArea { get; set; }
        public double[] Layers { get; set; } = Array.Empty<double>();
        public double Total { get; set; }
        public double FillSoil { get; set; }
        public string? Host { get; set; }
        public bool Ramp { get; set; }
        public double RampLength { get; set; }
        public string Wall { get; set; } = "";
        public List<TerrainStageVolume> Stages { get; set; } = new();
        public TerrainBackfill? Backfill { get; set; }
        public TerrainPrism? Prism { get; set; }
        public TerrainDigVolume? Dig { get; set; }
        public TerrainPileWallInfo? Pw { get; set; }
        public TerrainDiaphragmInfo? Dw { get; set; }
        public TerrainSheetInfo? Sheet { get; set; }
        public List<string> Warnings { get; set; } = new();
    }
    /// <summary>
    /// Prism check values for a pit: height H, slope M, top, middle and bottom areas A1, Am and A2,
    /// and volume V.
    /// </summary>
    public sealed class TerrainPrism
    {
        public double H { get; set; }
        public double M { get; set; }
        public double A1 { get; set; }
        public double Am { get; set; }
        public double A2 { get; set; }
        public double V { get; set; }
    }
    /// <summary>
    /// Volumes cut down to height Z for one digging stage, laid out per layer like the pit's
    /// Layers.
    /// </summary>
    public sealed class TerrainStageVolume
    {
        public double Z { get; set; }
        public double[] Layers { get; set; } = Array.Empty<double>();
        public double FillSoil { get; set; }
        public double Total { get; set; }
    }
    /// <summary>
    /// Reply of selectionVolume. Ok is false with a Reason when reading the selection fails or
    /// times out.
    /// </summary>
    public sealed class TerrainSelVolume
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public double Volume { get; set; }
        public int Count { get; set; }
    }
    public static class TerrainBridge
    {
        /// <summary>
        /// The WebView2 core of the current IFC viewer panel, read fresh on every use. Any
        /// exception while reaching it is treated as no viewer at all, so callers only ever see
        /// null.
        /// </summary>
        static Microsoft.Web.WebView2.Core.CoreWebView2? Core
        {
            get { try { return IfcViewerPanel.Current?.Viewer?.CoreWebView2; } catch { return null; } }
        }

        /// <summary>
        /// Runs a script and returns the JSON text that ExecuteScriptAsync produces. It yields null
        /// in four cases: no viewer, a thrown error, an empty reply, or a script whose value was
        /// null or undefined.
        /// </summary>
        public static async Task<string?> EvalAsync(string script)
        {
            var wv = Core;
            if (wv == null) return null;
            try
            {
                string r = await wv.ExecuteScriptAsync(script);
                // Continues on a fresh scheduling step before returning, so callers resume after
                // the WebView callback has finished.
                await Task.Yield();
                // ExecuteScriptAsync reports a JavaScript null or undefined as the text "null",
                // which is folded into a C# null here.
                return string.IsNullOrEmpty(r) || r == "null" ? null : r;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The call text is pasted into the script as is, so it must already be a valid JavaScript
        /// call with encoded arguments. If the terrain module is missing, the expression is null
        /// and the result is null.
        /// </summary>
        public static Task<string?> CallAsync(string call)
            => EvalAsync("(window.bim4d && window.bim4d.terrain) ? window.bim4d.terrain." + call + " : null");

        /// <summary>
        /// Waits for the animation scene first, ignoring any failure there, and then checks only
        /// that the terrain module exists.
        /// </summary>
        public static async Task<bool> IsReadyAsync()
        {
            try { await AnimationService.Instance.IsSceneReadyAsync(); } catch { }
            // A JavaScript true comes back as the JSON text "true", so a plain string compare is
            // enough.
            return await EvalAsync("!!(window.bim4d && window.bim4d.terrain)") == "true";
        }

        /// <summary>
        /// Turns the JSON reply into T with the shared TerrainDoc options. Empty or malformed text
        /// gives null instead of an exception.
        /// </summary>
        static T? Read<T>(string? r) where T : class
        {
            if (string.IsNullOrEmpty(r)) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<T>(r, TerrainDoc.JsonOpts); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The json argument goes into the call without encoding, so it must be a complete JSON or
        /// JavaScript literal.
        /// </summary>
        public static async Task<TerrainBuildResult?> LoadAsync(string json)
            => Read<TerrainBuildResult>(await CallAsync("load(" + json + ")"));

        public static async Task<TerrainVolumeResult?> VolumesAsync()
            => Read<TerrainVolumeResult>(await CallAsync("volumes()"));

        /// <summary>
        /// Asks the script for a digging plan suggestion for one pit, using the dig settings and
        /// the optional local deeper zones.
        /// </summary>
        public static async Task<TerrainDigSuggest?> DigSuggestAsync(string pitId, TerrainDig d,
            IEnumerable<TerrainDigLocal>? locals)
        {
            // Lower-case member names here form the argument object the script reads. A null
            // locals list is sent as an empty array, not as null.
            string js = System.Text.Json.JsonSerializer.Serialize(new
            {
                pit = pitId, clear = d.Clear, reach = d.Reach, swing = d.Swing,
                from = d.From, to = d.To, dLean = d.LocalLean,
                locals = (locals ?? Enumerable.Empty<TerrainDigLocal>())
                    .Select(q => new { z = q.Bottom, lean = q.Lean }).ToList()
            });
            return Read<TerrainDigSuggest>(await CallAsync("digSuggest(" + js + ")"));
        }

        /// <summary>
        /// Collects local deeper zones for a pit, from the selection or from the whole model. The
        /// limit is 2400 ticks of 125 ms, about 300 seconds.
        /// </summary>
        public static async Task<TerrainDigLocalsSel?> DigLocalsAsync(string pitId, bool selection)
        {
            string? r = await CallPromiseAsync("digLocals(" +
                System.Text.Json.JsonSerializer.Serialize(new { pit = pitId, sel = selection }) + ")",
                maxTicks: 2400);
            // The bare word timeout can only come from CallPromiseAsync, because a real reply is
            // JSON. A JavaScript string would arrive wrapped in quotes.
            if (r == "timeout") return new TerrainDigLocalsSel
            {
                Ok = false,
                Reason = "Đọc mô hình quá lâu, thử quét chọn các đài móng trong hố rồi bấm Từ cấu kiện chọn.",
            };
            return Read<TerrainDigLocalsSel>(r);
        }

        public static async Task<TerrainDigGates?> DigGatesAsync()
            => Read<TerrainDigGates>(await CallAsync("digGates()"));

        /// <summary>
        /// When stage is null the script gets a bare null, and pitId, lane and fill are not sent at
        /// all.
        /// </summary>
        public static Task DigViewAsync(string pitId, int? stage, int? lane, bool fill)
            => CallAsync("digView(" + (stage == null ? "null" :
                System.Text.Json.JsonSerializer.Serialize(new { pit = pitId, s = stage, lane, fill })) + ")");

        /// <summary>
        /// Returns the model bounds as an array of at least four numbers, or null when the reply is
        /// missing, malformed or too short.
        /// </summary>
        public static async Task<double[]?> ModelExtentAsync()
        {
            string? r = await CallAsync("modelExtent()");
            if (string.IsNullOrEmpty(r)) return null;
            try
            {
                double[]? b = System.Text.Json.JsonSerializer.Deserialize<double[]>(r);
                // Only the first four values must be finite. For example, [0,0,50,30] passes,
                // while a three-item array is rejected.
                return b != null && b.Length >= 4 && b.Take(4).All(double.IsFinite) ? b : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Starts an interactive drawing in the viewer. tag and kind are sent as JSON so quotes in
        /// them cannot break the script.
        /// </summary>
        public static Task DrawPitAsync(string tag, string kind = "pit")
            => CallAsync("drawPit(" + System.Text.Json.JsonSerializer.Serialize(new { tag, kind }) + ")");

        public static Task EditPolyAsync(string tag, List<double[]> poly)
            => CallAsync("editPoly(" + System.Text.Json.JsonSerializer.Serialize(new { tag, poly }) + ")");

        /// <summary>
        /// A null below is sent as a JSON null. Waits up to 480 ticks, about 60 seconds.
        /// </summary>
        public static async Task<TerrainSelVolume?> SelectionVolumeAsync(double? below)
        {
            string? r = await CallPromiseAsync("selectionVolume(" +
                System.Text.Json.JsonSerializer.Serialize(new { below }) + ")", maxTicks: 480);
            if (r == "timeout") return new TerrainSelVolume { Ok = false, Reason = "Đọc cấu kiện quá lâu, thử chọn ít cấu kiện hơn." };
            return Read<TerrainSelVolume>(r);
        }

        /// <summary>Hủy lượt vẽ chuột đang chạy.</summary>
        public static Task CancelDrawAsync() => CallAsync("cancelDraw()");

        /// <summary>Bay camera theo tâm hố.</summary>
        public static Task FocusAsync(string pitId) => CallAsync("focus(" + System.Text.Json.JsonSerializer.Serialize(pitId) + ")");

        /// <summary>
        /// Runs a call that may return a promise and waits for its value by polling. The default
        /// limit of 240 ticks at 125 ms gives about 30 seconds, and each caller passes its own
        /// limit.
        /// </summary>
        static async Task<string?> CallPromiseAsync(string call, int maxTicks = 240)
        {
            // The slot name adds the current tick count, so calls started at different times use
            // separate globals.
            string key = "__beltarixTerrainP" + Environment.TickCount64.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Promise.resolve also accepts a plain value, so sync and async script functions both
            // work. A falsy value is stored as {ok:false}, and a rejection is stored with its
            // message as reason, so a finished call always leaves a truthy object.
            string? armed = await EvalAsync("(function(){var t=window.bim4d&&window.bim4d.terrain;if(!t)return null;" +
                "window." + key + "=null;Promise.resolve(t." + call + ").then(function(r){window." + key + "=r||{ok:false};}," +
                "function(e){window." + key + "={ok:false,reason:String(e&&e.message||e)};});return true;})()");
            // Anything but true means the module or the WebView was not there, so null is returned
            // at once without polling.
            if (armed != "true") return null;
            // While the promise is pending the slot holds null, EvalAsync turns that into null,
            // and the loop keeps waiting.
            for (int i = 0; i < maxTicks; i++)
            {
                await Task.Delay(125);
                // A filled slot is deleted in the same script that reads it, so the result is
                // taken only once.
                string? result = await EvalAsync("(function(){var r=window." + key + ";if(r){delete window." + key + ";}return r;})()");
                if (result != null) return result;
            }
            // Running out of ticks returns the plain text timeout, which each caller turns into
            // its own Ok = false message.
            return "timeout";
        }

        /// <summary>
        /// Builds a pit outline from the selected parts using the clearance and lean values, with a
        /// limit of about 30 seconds.
        /// </summary>
        public static async Task<TerrainSelectionPit?> PitFromSelectionAsync(double clearance, double lean)
        {
            string? r = await CallPromiseAsync("pitFromSelection(" +
                System.Text.Json.JsonSerializer.Serialize(new { clearance, lean }) + ")",
                maxTicks: 240);
            if (r == "timeout") return new TerrainSelectionPit { Ok = false, Reason = "Đọc cấu kiện quá lâu, thử chọn ít cấu kiện hơn." };
            return Read<TerrainSelectionPit>(r);
        }

        /// <summary>
        /// Like PitFromSelectionAsync but split by part kinds and measured against a ground level.
        /// Waits up to 960 ticks, about 120 seconds.
        /// </summary>
        public static async Task<TerrainPartsSel?> PitPartsFromSelectionAsync(double clearance, double lean,
            IEnumerable<string> kinds, double ground)
        {
            string? r = await CallPromiseAsync("pitPartsFromSelection(" +
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    clearance, lean, kinds = kinds.ToArray(), ground = ground
                }) + ")", maxTicks: 960);
            if (r == "timeout") return new TerrainPartsSel { Ok = false, Reason = "Đọc cấu kiện quá lâu, thử chọn từng khu móng." };
            return Read<TerrainPartsSel>(r);
        }

        /// <summary>
        /// all chooses between every pile in the model and the current selection. Waits up to 1440
        /// ticks, about 180 seconds.
        /// </summary>
        public static async Task<TerrainPilesSel?> PilesInPitAsync(string pitId, bool all)
        {
            string? r = await CallPromiseAsync("pilesInPit(" +
                System.Text.Json.JsonSerializer.Serialize(new { pit = pitId, all }) + ")",
                maxTicks: 1440);
            if (r == "timeout") return new TerrainPilesSel
            {
                Ok = false,
                Reason = "Đọc mô hình quá lâu, thử chọn các cọc trong hố rồi bấm Từ cấu kiện chọn.",
            };
            return Read<TerrainPilesSel>(r);
        }

        public static async Task<TerrainStructSel?> StructInPitAsync(string pitId, bool all)
        {
            string? r = await CallPromiseAsync("structInPit(" +
                System.Text.Json.JsonSerializer.Serialize(new { pit = pitId, all }) + ")",
                maxTicks: 1440);
            if (r == "timeout") return new TerrainStructSel
            {
                Ok = false,
                Reason = "Đọc mô hình quá lâu, thử quét chọn cột, tường, dầm trong hố rồi bấm Từ cấu kiện chọn.",
            };
            return Read<TerrainStructSel>(r);
        }

        public static async Task<TerrainShoreModelSel?> ShoringInPitAsync(string pitId, bool all)
        {
            string? r = await CallPromiseAsync("shoringInPit(" +
                System.Text.Json.JsonSerializer.Serialize(new { pit = pitId, all }) + ")",
                maxTicks: 2400);
            if (r == "timeout") return new TerrainShoreModelSel
            {
                Ok = false,
                Reason = "Đọc mô hình quá lâu, thử quét chọn các thanh hệ chống trong hố rồi bấm Từ cấu kiện chọn.",
            };
            return Read<TerrainShoreModelSel>(r);
        }

        /// <summary>
        /// Each level is sent as an object with id and z, together with the clearance and maximum
        /// span. Waits up to about 300 seconds.
        /// </summary>
        public static async Task<TerrainShoreSlabSel?> ShoreSlabsAsync(string pitId, bool all,
            double clear, double maxSpan, IEnumerable<(string Id, double Z)> levels)
        {
            var lv = levels.Select(l => new { id = l.Id, z = l.Z }).ToList();
            string? r = await CallPromiseAsync("shoreSlabs(" +
                System.Text.Json.JsonSerializer.Serialize(new { pit = pitId, all, clear, maxSpan, levels = lv }) + ")",
                maxTicks: 2400);
            if (r == "timeout") return new TerrainShoreSlabSel
            {
                Ok = false,
                Reason = "Đọc mô hình quá lâu, thử quét chọn các sàn tầng hầm trong hố rồi bấm Từ sàn đang chọn.",
            };
            return Read<TerrainShoreSlabSel>(r);
        }

        /// <summary>
        /// A null ids list is sent as a JSON null rather than as an empty array.
        /// </summary>
        public static async Task<TerrainShoreRepick?> ShoreRepickAsync(string pitId, IEnumerable<string>? ids)
            => Read<TerrainShoreRepick>(await CallAsync("shoreRepick(" +
                System.Text.Json.JsonSerializer.Serialize(new { pit = pitId, ids = ids?.ToList() }) + ")"));

        public static async Task<TerrainShoreManual?> ShoreToManualAsync(string pitId)
            => Read<TerrainShoreManual>(await CallAsync("shoreToManual(" +
                System.Text.Json.JsonSerializer.Serialize(pitId) + ")"));

        /// <summary>
        /// The R format with the invariant culture always writes a dot as the decimal mark and
        /// keeps full precision. Under a culture that uses a comma, 1.5 would otherwise turn into
        /// two separate arguments.
        /// </summary>
        public static Task LookAtAsync(double x, double y, double z)
            => CallAsync("lookAt(" + x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
                y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
                z.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ")");

        /// <summary>
        /// Reads the ground level from the selected parts, with a limit of 480 ticks, about 60
        /// seconds.
        /// </summary>
        public static async Task<TerrainGroundSel?> GroundFromSelectionAsync()
        {
            string? r = await CallPromiseAsync("groundFromSelection()", maxTicks: 480);
            if (r == "timeout") return new TerrainGroundSel { Ok = false, Reason = "Đọc cấu kiện quá lâu, thử chọn ít cấu kiện hơn." };
            return Read<TerrainGroundSel>(r);
        }

        // ═══ CAD địa hình ═══
        public static async Task<TerrainCadInfo?> CadLoadAsync(string rawJson)
            => Read<TerrainCadInfo>(await CallAsync("cadLoad(" + rawJson + ")"));
        public static async Task<TerrainCadPoints?> CadPointsAsync(IEnumerable<int> layers, double unit = 1)
            => Read<TerrainCadPoints>(await CallAsync("cadPoints(" +
                System.Text.Json.JsonSerializer.Serialize(new { layers = layers.ToArray(), unit }) + ")"));
        /// <summary>
        /// Asks the script to drop the CAD data held by the last cadLoad.
        /// </summary>
        public static Task CadClearAsync() => CallAsync("cadClear()");
    }
}
