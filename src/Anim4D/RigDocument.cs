/*
 * Describes a rig template as a JSON document holding its metadata, model orientation, source,
 * bounds, statistics and lists of parts, points and issues. Load reads and normalises a file, and
 * Save writes one through a temporary file. Clone and ToJsJson serialise with the same options in
 * compact form. Properties these classes do not know are gathered in Extra dictionaries, so they
 * are written back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// innorig/1: tệp bản mẫu Anim 4D (tên, loại, bộ phận, điểm, lỗi), đọc và ghi bằng JSON.
    /// </summary>
    public sealed class RigDocument
    {
        public const string SchemaName = "innorig/1";

        /// <summary>
        /// Defaults to the current schema name for new documents; on load the value in the file
        /// replaces it and is not checked.
        /// </summary>
        public string Schema { get; set; } = SchemaName;
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Category { get; set; }
        /// <summary>
        /// Stored under the JSON name "system" rather than the camel-case property name.
        /// </summary>
        [JsonPropertyName("system")]
        public bool? IsSystem { get; set; }
        public string Kind { get; set; } = "equipment";
        public string Model { get; set; } = "model.glb";
        public string Units { get; set; } = "m";
        public string Up { get; set; } = "+Y";
        public string Forward { get; set; } = "-Z";
        public string? Created { get; set; }
        public string? Updated { get; set; }
        public RigSource Source { get; set; } = new();
        public double[]? Origin { get; set; }
        public RigBox? Bbox { get; set; }
        public RigStats? Stats { get; set; }
        public List<RigPart> Parts { get; set; } = new();
        public List<RigPoint> Points { get; set; } = new();
        public List<RigIssue> Issues { get; set; } = new();

        /// <summary>
        /// Collects JSON properties that have no matching member, so a load and save cycle keeps
        /// them.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        /// <summary>
        /// Uses camel-case names and omits nulls on write, and leaves non-ASCII text such as
        /// Vietnamese unescaped. Reading is lenient: it skips comments and accepts trailing commas
        /// and numbers written as strings.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        public static readonly JsonSerializerOptions JsonOptsCompact = new(JsonOpts) { WriteIndented = false };

        public static RigDocument? Load(string path)
        {
            try
            {
                // A missing file, a JSON null document and any read or parse exception all return
                // null, so callers cannot tell these cases apart.
                if (!File.Exists(path))
                {
                    return null;
                }
                var doc = JsonSerializer.Deserialize<RigDocument>(File.ReadAllText(path), JsonOpts);
                if (doc is null)
                {
                    return null;
                }
                // Lists written as null in the file are replaced with empty ones, so callers can
                // enumerate them without null checks.
                doc.Parts ??= new();
                doc.Points ??= new();
                doc.Issues ??= new();
                return doc;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Save(string path)
        {
            // Writing to a sibling .tmp file and then moving it over the target means a failed
            // write leaves the previous file intact; unlike Load, errors here propagate.
            string tmp = path + ".tmp";
            // UTF-8 without a byte order mark.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts), new System.Text.UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }

        /// <summary>JSON gọn (không thụt dòng) của bản mẫu.</summary>
        public string ToJsJson() => JsonSerializer.Serialize(this, JsonOptsCompact);

        /// <summary>
        /// Makes a deep copy by a serialise and deserialise round trip, so the copy shares no
        /// lists, arrays or extension dictionaries with the original.
        /// </summary>
        public RigDocument Clone() =>
            JsonSerializer.Deserialize<RigDocument>(JsonSerializer.Serialize(this, JsonOptsCompact), JsonOpts)!;

        [JsonIgnore]
        public bool IsPlant => Kind == "plant";

        [JsonIgnore]
        public double? PlantHeight
        {
            get
            {
                // Uses the first part whose joint is "height"; with no such part the height is
                // null.
                var height = Parts?.Find(p => p.Joint == "height");
                return height?.TreeHeightOrBox();
            }
        }

        /// <summary>
        /// Levels other than "error" and "warn" are counted by neither property.
        /// </summary>
        [JsonIgnore]
        public int ErrorCount => Issues?.FindAll(i => i.Level == "error").Count ?? 0;

        [JsonIgnore]
        public int WarningCount => Issues?.FindAll(i => i.Level == "warn").Count ?? 0;
    }

    public sealed class RigSource
    {
        public string? File { get; set; }
        public string? Type { get; set; }
        public string? Schema { get; set; }
        public string? Generator { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    public sealed class RigBox
    {
        public double[]? Min { get; set; }
        public double[]? Max { get; set; }

        public double MaxSize()
        {
            // Returns 0 when either corner is missing or has fewer than three coordinates.
            if (Min is null || Max is null || Min.Length < 3 || Max.Length < 3)
            {
                return 0;
            }
            // Largest extent along any axis: Min (0,0,0) and Max (2,5,1) give 5.
            return Math.Max(Max[0] - Min[0], Math.Max(Max[1] - Min[1], Max[2] - Min[2]));
        }
    }

    public sealed class RigStats
    {
        /// <summary>
        /// Counts as read from the file; nothing here recomputes them from Parts or Points.
        /// </summary>
        public int Elements { get; set; }
        public int Triangles { get; set; }
        public int Parts { get; set; }
        public int Points { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }
}
