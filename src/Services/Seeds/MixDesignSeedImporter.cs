/*
 * Turns a MixDesignSeedDocument into MixDesign records and saves them. Import walks the rows.
 * BuildMixDesign creates one design per row and adds a component for each positive quantity,
 * getting each material's id through the resolve delegates passed to the constructor. The static
 * helpers pick the code to resolve from the row's text. A row that throws is logged with its sheet
 * row number and skipped while the others go on, and all designs built from one document go to
 * MixDesignService.UpsertRange in a single call at the end.
 */
using GalvoFen.Models;

namespace GalvoFen.Services.Seeds;

/// <summary>Kết quả import một tài liệu cấp phối.</summary>
public sealed class MixDesignImportResult
{
    /// <summary>
    /// Counts every row in the document, including rows that end up skipped or failing.
    /// </summary>
    public int RowsRead { get; set; }
    /// <summary>
    /// Holds the count returned by UpsertRange, not the number of designs built; stays 0 when no
    /// row produced a design.
    /// </summary>
    public int MixDesignsUpserted { get; set; }
    /// <summary>Số vật liệu đã resolve/tạo catalog.</summary>
    public int ResourcesResolved { get; set; }
    /// <summary>
    /// Rows with a blank ShortCode plus rows whose build threw; the latter also add an entry to
    /// Errors.
    /// </summary>
    public int Skipped { get; set; }
    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();
    /// <summary>
    /// The coordinator reports the whole file as failed when this is true, even though designs
    /// built from other rows were still upserted.
    /// </summary>
    public bool HasErrors => Errors.Count > 0;

    public override string ToString() =>
        $"Đọc {RowsRead} dòng → {MixDesignsUpserted} cấp phối, {ResourcesResolved} vật liệu; bỏ qua {Skipped}; {Warnings.Count} cảnh báo, {Errors.Count} lỗi.";
}

/// <summary>
/// Lắp <see cref="MixDesignSeedRow"/> thành <see cref="MixDesign"/> + resolve từng vật liệu
/// cấu thành (xi măng, cát, đá, nước, phụ gia...) thành một ResourceMaster qua các delegate
/// do <see cref="MixDesignSeedCoordinator"/> truyền vào.
/// </summary>
public sealed class MixDesignSeedImporter
{
    private readonly MixDesignService _mixService;
    private readonly ResolveResourceDelegate _resolveResource;
    private readonly ResolveByVCodeDelegate _resolveByVCode;
    private readonly RenameResourceDelegate? _renameResource;

    // V-code tham chiếu cố định.
    private const string LimeVCode = "V05210";
    private const string S95VCode = "V05310";
    private const string WaterVCode = "V04010";
    private const string CatRoadVCode = "V02023";       // Cát đường
    private const string NhuTuongVCode = "V24170";       // Nhũ tương đường

    /// <summary>
    /// The rename delegate may be null; the service and the two resolve delegates throw
    /// ArgumentNullException when null.
    /// </summary>
    public MixDesignSeedImporter(MixDesignService mixService, ResolveResourceDelegate resolveResource,
        ResolveByVCodeDelegate resolveByVCode, RenameResourceDelegate? renameResource = null)
    {
        _mixService = mixService ?? throw new ArgumentNullException(nameof(mixService));
        _resolveResource = resolveResource ?? throw new ArgumentNullException(nameof(resolveResource));
        _resolveByVCode = resolveByVCode ?? throw new ArgumentNullException(nameof(resolveByVCode));
        _renameResource = renameResource;
    }

    public MixDesignImportResult Import(MixDesignSeedDocument doc)
    {
        var result = new MixDesignImportResult();
        // A null document gives a result with one error and zero counts instead of throwing.
        if (doc is null) { result.Errors.Add("Document null."); return result; }

        // Reader warnings go first, so they appear ahead of anything raised while building.
        result.Warnings.AddRange(doc.Warnings);
        result.RowsRead = doc.Rows.Count;

        string regCode = doc.Meta.RegulationCode;
        // MinValue means _Meta had no parseable EffectiveDate, so a fixed fallback date is applied
        // to every design in the file.
        DateTime effDate = doc.Meta.EffectiveDate == DateTime.MinValue ? new DateTime(2021, 8, 31) : doc.Meta.EffectiveDate;
        // Passed to every resolve call for this document; a blank DisplayName falls back to the
        // regulation code.
        string sourceDoc = string.IsNullOrWhiteSpace(doc.Meta.DisplayName) ? regCode : doc.Meta.DisplayName;

        var designs = new List<MixDesign>();
        foreach (var row in doc.Rows)
        {
            // A row that throws, for example on an unrecognised cement type or aggregate size, is
            // recorded with its sheet row and ShortCode and skipped, while the remaining rows
            // still build.
            try
            {
                var mix = BuildMixDesign(row, regCode, effDate, sourceDoc, result);
                if (mix is not null) designs.Add(mix);
                else result.Skipped++;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Dòng {row.SourceRow} ({row.ShortCode}): {ex.Message}");
                result.Skipped++;
            }
        }

        // One UpsertRange call for the whole document; if no row built, the service is not called
        // at all.
        if (designs.Count > 0)
            result.MixDesignsUpserted = _mixService.UpsertRange(designs);

        return result;
    }

    /// <summary>
    /// Returns null only for a blank ShortCode; anything it cannot map throws to the caller's
    /// per-row handler. Components are appended in a fixed order: cement, S95, lime, sand,
    /// aggregate, road materials, dry mix, water, then additive.
    /// </summary>
    private MixDesign? BuildMixDesign(MixDesignSeedRow row, string regCode, DateTime effDate, string sourceDoc, MixDesignImportResult result)
    {
        if (string.IsNullOrWhiteSpace(row.ShortCode)) return null;

        // Road mixes are measured per tonne and the others per cubic metre. The slump text is kept
        // only for concrete, so a mortar type read into the same field is dropped here. A blank
        // regulation code gets a fixed fallback code.
        var mix = new MixDesign
        {
            ShortCode = row.ShortCode,
            OfficialCode = row.OfficialCode,
            Name = row.Name,
            Type = row.Type,
            Unit = row.Type == MixDesignType.Road ? "tấn" : "m³",
            CementType = row.CementType,
            Slump = row.Type == MixDesignType.Concrete ? row.SlumpOrMortarType : "",
            AggregateSize = row.AggregateSize,
            Grade = row.Grade,
            SandKind = row.SandKind,
            RegulationCode = string.IsNullOrWhiteSpace(regCode) ? "TT12-2021" : regCode,
            EffectiveDate = effDate,
            Components = new List<MixDesignComponent>(),
        };

        // Xi măng (V-code theo loại xi măng)
        if (row.CementKg > 0)
        {
            // The cement type is mapped only when CementKg is positive, so a row with no cement
            // never fails on an unknown or empty cement type.
            string vcode = CementVCode(row.CementType);
            // Each resolve call bumps ResourcesResolved, so one material used by many rows is
            // counted once per row, not once per catalog entry.
            var item = _resolveByVCode(vcode, ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            mix.Components.Add(new MixDesignComponent { ResourceId = item.Id, Name = item.Name, Unit = item.Unit, Consumption = row.CementKg, DosageMode = AdditiveDosageMode.Fixed });
        }

        // S95
        if (row.S95Kg > 0)
        {
            var item = _resolveByVCode(S95VCode, ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            mix.Components.Add(new MixDesignComponent { ResourceId = item.Id, Name = item.Name, Unit = item.Unit, Consumption = row.S95Kg, DosageMode = AdditiveDosageMode.Fixed });
        }

        // Vôi
        if (row.LimeKg > 0)
        {
            var item = _resolveByVCode(LimeVCode, ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            mix.Components.Add(new MixDesignComponent { ResourceId = item.Id, Name = item.Name, Unit = item.Unit, Consumption = row.LimeKg, DosageMode = AdditiveDosageMode.Fixed });
        }

        // Cát theo loại cát
        if (row.SandM3 > 0)
        {
            // Concrete always uses one sand code; mortar and road rows pick by SandKind.
            string vcode = SandVCode(row.SandKind, row.Type);
            var item = _resolveByVCode(vcode, ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            mix.Components.Add(new MixDesignComponent { ResourceId = item.Id, Name = item.Name, Unit = item.Unit, Consumption = row.SandM3, DosageMode = AdditiveDosageMode.Fixed });
        }

        // Đá dăm theo cỡ hạt
        if (row.AggregateM3 > 0)
        {
            // Throws for a size outside the mapped list, which fails the whole row.
            string vcode = AggregateVCode(row.AggregateSize);
            var item = _resolveByVCode(vcode, ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            mix.Components.Add(new MixDesignComponent { ResourceId = item.Id, Name = item.Name, Unit = item.Unit, Consumption = row.AggregateM3, DosageMode = AdditiveDosageMode.Fixed });
        }

        // Đường (type=road): mỗi cột vật liệu thêm một thành phần RIÊNG; Cát/Nhũ tương dùng V-code cố định.
        if (row.Type == MixDesignType.Road)
        {
            // Road rows reuse CementType to hold their group and Grade to hold the ratio: 12.5
            // becomes "12.5%", 10 becomes "10%", and 0 or below leaves Grade empty. The generic
            // cement, sand and water checks still run for road rows, since the reader fills those
            // columns on every sheet.
            mix.CementType = row.RoadGroup;
            mix.Grade = row.RatioPercent > 0 ? row.RatioPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : "";

            AddRoadMaterial(row.DaM3, "Da", "Đá", "m³");
            // Only sand and emulsion pass a fixed code; the other road materials resolve by a
            // group code built from their key.
            AddRoadMaterial(row.CatM3, "Cat", "Cát", "m³", CatRoadVCode);
            AddRoadMaterial(row.BotDaKg, "BotDa", "Bột đá", "kg");
            AddRoadMaterial(row.NhuaKg, "Nhua", "Nhựa", "kg");
            AddRoadMaterial(row.NhuTuongKg, "NhuTuong", "Nhũ tương", "kg", NhuTuongVCode);
            AddRoadMaterial(row.DauMaDutKg, "DauMaDut", "Dầu ma dút", "kg");
            AddRoadMaterial(row.NhuaBiTumKg, "NhuaBiTum", "Nhựa bi tum", "kg");
            AddRoadMaterial(row.NuocM3, "Nuoc", "Nước", "m³");
            AddRoadMaterial(row.XutKg, "Xut", "Xút (0,2%)", "kg");
            AddRoadMaterial(row.XaPhongGocKg, "XaPhongGoc", "Xà phòng gốc (1%)", "kg");
        }

        // Phụ gia
        var additive = ParseAdditive(row.AdditiveRaw);
        // Computed before water is added so the water component can be flagged as affected by the
        // additive.
        bool hasAdditive = additive != AdditiveKind.None;

        // Vữa khô trộn sẵn
        if (row.DryMixKg > 0)
        {
            // Only OfficialCode B312, after trimming and upper-casing, maps to the plastering
            // code; any other value, including blank, maps to the masonry one. The component name
            // comes from that mapping, not from the resolved item.
            var (code, name) = ResolveDryMix(row.OfficialCode);
            var item = _resolveResource(code, name, "kg", ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            mix.Components.Add(new MixDesignComponent { ResourceId = item.Id, Name = name, Unit = "kg", Consumption = row.DryMixKg, DosageMode = AdditiveDosageMode.Fixed });
        }
        if (row.WaterLit > 0)
        {
            var item = _resolveByVCode(WaterVCode, ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            // IsWaterAffectedByAdditive is true only when the row also has a recognised additive.
            mix.Components.Add(new MixDesignComponent { ResourceId = item.Id, Name = item.Name, Unit = item.Unit, Consumption = row.WaterLit, DosageMode = AdditiveDosageMode.Fixed, IsWaterAffectedByAdditive = hasAdditive });
        }

        // Added last with Consumption 0: the amount comes from DosagePercent of cement rather than
        // a fixed quantity.
        if (hasAdditive)
        {
            AdditiveContext ctx = ParseContext(row.AdditiveContextRaw);
            string additiveVCode = AdditiveVCode(additive);
            var item = _resolveByVCode(additiveVCode, ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            // When the registry has no entry for this kind and context, dosage and water reduction
            // fall back to 0.
            var spec = AdditiveDosageRegistry.Get(additive, ctx);
            mix.Components.Add(new MixDesignComponent
            {
                ResourceId = item.Id,
                Name = item.Name,
                Unit = item.Unit,
                Consumption = 0,
                DosageMode = AdditiveDosageMode.PercentOfCement,
                Additive = additive,
                Context = ctx,
                DosagePercent = spec?.DefaultDosage ?? 0,
                WaterReductionPercent = spec?.DefaultWaterReduction ?? 0,
            });
        }

        return mix;

        // Vật liệu đường: theo V-code cố định nếu có, ngược lại theo mã nhóm '.VL.DUONG.'.
        void AddRoadMaterial(double qty, string key, string display, string unit, string? vcode = null)
        {
            // Zero or negative quantities add nothing. With a fixed code the catalog item's name
            // and unit are used; otherwise the material is resolved by its group code and keeps
            // the display name and unit given by the caller.
            if (qty <= 0) return;
            var item = vcode != null
                ? _resolveByVCode(vcode, ResourceType.Material, sourceDoc)
                : _resolveResource(CanonicalRoadMaterial(key), display, unit, ResourceType.Material, sourceDoc);
            result.ResourcesResolved++;
            mix.Components.Add(new MixDesignComponent { ResourceId = item.Id, Name = vcode != null ? item.Name : display, Unit = vcode != null ? item.Unit : unit, Consumption = qty, DosageMode = AdditiveDosageMode.Fixed });
        }
    }

    /// <summary>V-code xi măng theo loại (PC/PCB 30, PC/PCB 40).</summary>
    private static string CementVCode(string? cementType)
    {
        // Spaces are removed and case folded, so "pcb 40" becomes "PCB40". The 40 checks run
        // before the 30 ones; an empty or unmatched type throws.
        var t = (cementType ?? "").ToUpperInvariant().Replace(" ", "");
        if (t.Contains("PCB40") || t.Contains("PC40")) return "V01030";
        if (t.Contains("PCB30") || t.Contains("PC30")) return "V01020";
        throw new InvalidOperationException($"Không xác định V-code cho loại xi măng \"{cementType}\" - kiểm tra lại CementVCode() trong MixDesignSeedImporter.");
    }

    /// <summary>V-code đá dăm theo cỡ hạt.</summary>
    private static string AggregateVCode(string? size)
    {
        // Trims, lower-cases, drops spaces and turns commas into dots, so "0,5 x 1" becomes
        // "0.5x1"; 4x6 and 4x7 share one code.
        var s = (size ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace(",", ".");
        return s switch
        {
            "0.5x1" => "V03110",
            "1x2" => "V03120",
            "2x4" => "V03130",
            "4x6" => "V03140",
            "4x7" => "V03140",
            _ => throw new InvalidOperationException($"Không xác định V-code cho cỡ đá dăm \"{size}\" - kiểm tra lại AggregateVCode() trong MixDesignSeedImporter."),
        };
    }

    /// <summary>V-code cát theo loại cấp phối và loại cát.</summary>
    private static string SandVCode(string? sandKind, MixDesignType mixType)
    {
        if (mixType == MixDesignType.Concrete) return "V02010";
        // Matched by substring with either decimal separator: "ml 1,5" becomes "ml1,5" and takes
        // the 1.5 branch. The 0.7 test runs first; anything unmatched, including blank, gets the
        // default code.
        var k = (sandKind ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        if (k.Contains("0.7") || k.Contains("0,7")) return "V02040";
        if (k.Contains("1.5") || k.Contains("1,5")) return "V02030";
        return "V02020";
    }

    /// <summary>V-code phụ gia theo loại.</summary>
    private static string AdditiveVCode(AdditiveKind kind) => kind switch
    {
        AdditiveKind.WaterReducing => "V05121",
        AdditiveKind.SuperPlasticizer => "V05130",
        AdditiveKind.Polycarboxylate => "V05140",
        _ => throw new InvalidOperationException($"Không xác định V-code cho loại phụ gia \"{kind}\" - kiểm tra lại AdditiveVCode() trong MixDesignSeedImporter."),
    };

    /// <summary>
    /// Vữa khô trộn sẵn: B312 là vữa trát, còn lại là vữa xây.
    /// </summary>
    private static (string code, string name) ResolveDryMix(string? officialCode)
        => (officialCode ?? "").Trim().ToUpperInvariant() switch
        {
            "B312" => ("VL.VUA.KHOTRONSAN.TRAT", "Vữa khô trộn sẵn (trát)"),
            _ => ("VL.VUA.KHOTRONSAN.XAY", "Vữa khô trộn sẵn (xây)"),
        };

    /// <summary>Mã nhóm vật liệu đường '.VL.DUONG.' theo khóa cột.</summary>
    private static string CanonicalRoadMaterial(string key) => key switch
    {
        "Da" => "VL.DUONG.DA",
        "Cat" => "VL.DUONG.CAT",
        "BotDa" => "VL.DUONG.BOTDA",
        "Nhua" => "VL.DUONG.NHUA",
        "NhuTuong" => "VL.DUONG.NHUTUONG",
        "DauMaDut" => "VL.DUONG.DAUMADUT",
        "NhuaBiTum" => "VL.DUONG.NHUABITUM",
        "Nuoc" => "VL.DUONG.NUOC",
        "Xut" => "VL.DUONG.XUT",
        "XaPhongGoc" => "VL.DUONG.XAPHONGGOC",
        _ => "VL.DUONG.KHAC",
    };

    /// <summary>Nhận dạng Loại phụ gia từ chuỗi seed (tiếng Việt).</summary>
    private static AdditiveKind ParseAdditive(string? raw)
    {
        // Order matters: the doubled "siêu siêu" and "poly" checks must come before the single
        // "siêu", which would otherwise catch them as SuperPlasticizer. Text that matches nothing
        // returns None, so no additive component is added.
        if (string.IsNullOrWhiteSpace(raw)) return AdditiveKind.None;
        var t = raw.Trim().ToLowerInvariant();
        if (t.Contains("siêu siêu") || t.Contains("sieu sieu")) return AdditiveKind.Polycarboxylate;
        if (t.Contains("poly")) return AdditiveKind.Polycarboxylate;
        if (t.Contains("siêu") || t.Contains("sieu")) return AdditiveKind.SuperPlasticizer;
        if (t.Contains("dẻo") || t.Contains("deo")) return AdditiveKind.WaterReducing;
        return AdditiveKind.None;
    }

    /// <summary>
    /// Any text without one of the listed markers, including blank, means Normal.
    /// </summary>
    private static AdditiveContext ParseContext(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return AdditiveContext.Normal;
        var t = raw.Trim().ToLowerInvariant();
        if (t.Contains("special") || t.Contains("đặc biệt") || t.Contains("dac biet") || t.Contains("co ngót") || t.Contains("co ngot")) return AdditiveContext.Special;
        return AdditiveContext.Normal;
    }
}
