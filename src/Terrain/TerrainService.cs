/*
 * Plain data holders for terrain results. A build result gathers build info and per-pit, area,
 * hole and wall lists; pits and walls nest optional sheet, pile-wall and diaphragm reports, and
 * pits also nest shoring and dig reports. Further groups hold dig volumes and suggestions, shoring
 * levels, members, options and quantities, and the outcome of picking piles, models, slabs,
 * structures, parts, pits or ground. No class holds behaviour. Members with an initializer start
 * non-null on construction, and nullable members stay null until set, so an absent value differs
 * from zero.
 */
using System;
using System.Collections.Generic;

namespace GalvoFen.Terrain
{
    /// <summary>
    /// Ok, Empty and ViewOnly are independent flags, so a caller has to check each one rather than
    /// infer one from another. The warning and per-item lists start empty.
    /// </summary>
    public sealed class TerrainBuildResult
    {
        public bool Ok { get; set; }
        public bool Empty { get; set; }
        public bool ViewOnly { get; set; }
        public int Ms { get; set; }
        /// <summary>
        /// Info is the only nullable member here, so code reading Dx, Nx or Extent through it must
        /// null-check it first.
        /// </summary>
        public TerrainBuildInfo? Info { get; set; }
        public List<string> Warnings { get; set; } = new();
        public List<TerrainPitInfo> Pits { get; set; } = new();
        public List<TerrainAreaInfo> Areas { get; set; } = new();
        public List<TerrainHoleInfo> Holes { get; set; } = new();
        public List<TerrainWallInfo> Walls { get; set; } = new();
    }
    /// <summary>
    /// Id defaults to an empty string, while Name, Kind and KindName are nullable, so an unnamed
    /// wall carries null rather than empty text.
    /// </summary>
    public sealed class TerrainWallInfo
    {
        public string Id { get; set; } = "";
        public string? Name { get; set; }
        public bool Ok { get; set; }
        public string? Kind { get; set; }
        public string? KindName { get; set; }
        public double Len { get; set; }
        public bool Closed { get; set; }
        public List<string> Warnings { get; set; } = new();
        // one of Sheet / Pw / Dw
        public TerrainSheetInfo? Sheet { get; set; }
        /// <summary>
        /// The three sub-reports are each nullable and nothing in the type limits how many are set,
        /// so code filling the entry must leave the unused ones null.
        /// </summary>
        public TerrainPileWallInfo? Pw { get; set; }
        public TerrainDiaphragmInfo? Dw { get; set; }
    }
    /// <summary>
    /// X, Y and Top are nullable while End is not, so a hole can carry an End value even when its
    /// position or Top is unset.
    /// </summary>
    public sealed class TerrainHoleInfo
    {
        public string Id { get; set; } = "";
        public bool Ok { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Top { get; set; }
        public double End { get; set; }
        public List<string> Warnings { get; set; } = new();
    }
    /// <summary>
    /// These warnings belong to the single area entry and are kept apart from the build result's
    /// own Warnings list.
    /// </summary>
    public sealed class TerrainAreaInfo
    {
        public string Id { get; set; } = "";
        public bool Ok { get; set; }
        public double Area { get; set; }
        public List<string> Warnings { get; set; } = new();
    }
    /// <summary>
    /// Extent is a nullable array whose length the type does not fix, so code indexing into it must
    /// check both null and Length. Holes here is a count, unlike the Holes list on the build
    /// result.
    /// </summary>
    public sealed class TerrainBuildInfo
    {
        public double Dx { get; set; }
        public int Nx { get; set; }
        public int Ny { get; set; }
        public double[]? Extent { get; set; }
        /// <summary>
        /// EgMin and EgMax are stored as set and both default to 0; no ordering between them is
        /// kept by this class.
        /// </summary>
        public double EgMin { get; set; }
        public double EgMax { get; set; }
        public double Base { get; set; }
        public int Points { get; set; }
        public int Holes { get; set; }
    }
    /// <summary>
    /// All five nested reports are nullable and independent, so a pit may have shoring without a
    /// dig report, or the reverse. Parts is a plain count.
    /// </summary>
    public sealed class TerrainPitInfo
    {
        public string Id { get; set; } = "";
        public bool Ok { get; set; }
        public double Depth { get; set; }
        public double Top { get; set; }
        public double M { get; set; }
        public bool Vertical { get; set; }
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public double RampLength { get; set; }
        public int Parts { get; set; }
        public List<string> Warnings { get; set; } = new();
        public TerrainShoreInfo? Shoring { get; set; }
        public TerrainSheetInfo? Sheet { get; set; }
        public TerrainPileWallInfo? Pw { get; set; }
        public TerrainDiaphragmInfo? Dw { get; set; }
        public TerrainDigInfo? Dig { get; set; }
    }
    /// <summary>
    /// Locals and Ramps are counts, Main and Deepest are doubles with no relation kept between
    /// them, and Stages starts as an empty list.
    /// </summary>
    public sealed class TerrainDigInfo
    {
        public bool Ok { get; set; }
        public double Main { get; set; }
        public double Deepest { get; set; }
        public int Locals { get; set; }
        public double Area { get; set; }
        public int Ramps { get; set; }
        public List<TerrainDigStageInfo> Stages { get; set; } = new();
    }
    /// <summary>
    /// Z and Fill are nullable, so a stage can leave them unset, whereas W, Area and Ang default to
    /// 0 and cannot signal absence.
    /// </summary>
    public sealed class TerrainDigStageInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";   // main | local
        public double? Z { get; set; }
        public int Lanes { get; set; }
        public double Ang { get; set; }
        public string? Src { get; set; }
        public double W { get; set; }
        public bool Manual { get; set; }
        public double Area { get; set; }
        public double? Fill { get; set; }
        public int Along { get; set; }
        public int Axes { get; set; }
    }
    /// <summary>
    /// Pairs a per-stage list, empty on construction, with one figure for the whole dig.
    /// </summary>
    public sealed class TerrainDigVolume
    {
        public List<TerrainDigStageVolume> Stages { get; set; } = new();
        public double Left { get; set; } // ดินที่ยังไม่ขุด (m³)
    }
    /// <summary>
    /// Layers starts as the shared empty array rather than null, so its Length reads 0 at once.
    /// Fill and Ramp stay null until assigned, and Lanes starts empty.
    /// </summary>
    public sealed class TerrainDigStageVolume
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";    // main | local
        public double? Z { get; set; }
        public double Total { get; set; }
        public double FillSoil { get; set; }
        public double Rest { get; set; }
        public double[] Layers { get; set; } = Array.Empty<double>();
        public TerrainDigFill? Fill { get; set; }
        public TerrainDigRampVolume? Ramp { get; set; }
        public List<TerrainDigLaneVolume> Lanes { get; set; } = new();
    }
    /// <summary>
    /// Ramp volumes use the same Total, FillSoil and Layers shape as a stage. Foot is nullable, and
    /// Layers again starts as an empty array.
    /// </summary>
    public sealed class TerrainDigRampVolume
    {
        public double Total { get; set; }
        public double FillSoil { get; set; }
        public double? Foot { get; set; }
        public double[] Layers { get; set; } = Array.Empty<double>();
    }
    /// <summary>
    /// Holds Total and Area as plain doubles next to the integer No, all defaulting to 0.
    /// </summary>
    public sealed class TerrainDigLaneVolume
    {
        public int No { get; set; }
        public double Total { get; set; }
        public double Area { get; set; }
    }
    /// <summary>
    /// Level, Gross, Conc, Net and K are always numbers, while Coef and Need are nullable. No field
    /// is derived from another, so each value stays as set.
    /// </summary>
    public sealed class TerrainDigFill
    {
        public double Level { get; set; }
        public double Gross { get; set; }
        public double Conc { get; set; }
        public double Net { get; set; }
        public double K { get; set; }
        public double? Coef { get; set; }
        public double? Need { get; set; }
    }
    /// <summary>
    /// Ok comes with a nullable Reason. Dir and Src are nullable, so an unset Dir differs from a
    /// Dir of 0. Stages and Levels start empty.
    /// </summary>
    public sealed class TerrainDigSuggest
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public double Main { get; set; }
        public double Deepest { get; set; }
        public List<TerrainDigSuggestStage> Stages { get; set; } = new();
        public double Top { get; set; }
        public double? Dir { get; set; }
        public string? Src { get; set; }
        public double LaneW { get; set; }
        public int Locals { get; set; }
        public List<TerrainDigLevelInfo> Levels { get; set; } = new();
    }
    /// <summary>
    /// Lv and FillLevel are nullable and stay null unless set, whereas Bottom always holds a
    /// number, 0 by default.
    /// </summary>
    public sealed class TerrainDigSuggestStage
    {
        public string Kind { get; set; } = "";  // main | local
        public string Name { get; set; } = "";
        public int? Lv { get; set; }
        public double Bottom { get; set; }
        public double? FillLevel { get; set; }
    }
    /// <summary>
    /// Sec and Wsec are nullable strings, while Z, H and Top are plain doubles defaulting to 0.
    /// </summary>
    public sealed class TerrainDigLevelInfo
    {
        public double Z { get; set; }
        public double H { get; set; }
        public double Top { get; set; }
        public string? Sec { get; set; }
        public string? Wsec { get; set; }
    }

    /// <summary>
    /// Gates starts empty, so a result with Ok false and no gates needs no further setup.
    /// </summary>
    public sealed class TerrainDigGates
    {
        public bool Ok { get; set; }
        public List<TerrainDigGate> Gates { get; set; } = new();
    }
    /// <summary>
    /// Src is the only nullable member. Name defaults to an empty string, and X, Y and W default to
    /// 0.
    /// </summary>
    public sealed class TerrainDigGate
    {
        public string Name { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public string? Src { get; set; }
    }
    /// <summary>
    /// Uses the same Ok, Reason and Scanned shape as the other selection results, carries Main
    /// along, and keeps the found locals in a list that starts empty.
    /// </summary>
    public sealed class TerrainDigLocalsSel
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public double Main { get; set; }
        public int Scanned { get; set; }
        public List<TerrainDigLocal> Locals { get; set; } = new();
    }
    /// <summary>
    /// Counts, length statistics and totals are independent stored fields. MinLen, MaxLen and
    /// SumLen are not computed from any list, and all three default to 0. Order and Joint each have
    /// a nullable Name counterpart.
    /// </summary>
    public sealed class TerrainDiaphragmInfo
    {
        public string? Name { get; set; }
        public double T { get; set; }
        public double Grab { get; set; }
        public double Len { get; set; }
        public int N { get; set; }
        public int Corners { get; set; }
        public int Open { get; set; }
        public int Next { get; set; }
        public int Close { get; set; }
        public int Bites { get; set; }
        public int Partial { get; set; }
        public int Short { get; set; }
        public double MinLen { get; set; }
        public double MaxLen { get; set; }
        public double SumLen { get; set; }
        public double V { get; set; }
        public double Area { get; set; }
        public double MaxDepth { get; set; }
        public double EmbedMin { get; set; }
        public string? Order { get; set; }
        public string? OrderName { get; set; }
        public int Lead { get; set; }
        public double Hours { get; set; }
        public int Close12 { get; set; }
        public double WallLen { get; set; }
        public string? Joint { get; set; }
        public string? JointName { get; set; }
        public int Joints { get; set; }
        public double JointLen { get; set; }
        public int Rigs { get; set; }
        public double GuideH { get; set; }
        public double GuideB { get; set; }
        public double GuideLen { get; set; }
        public double GuideV { get; set; }
        public double GuideForm { get; set; }
        /// <summary>
        /// Seq, BiteBands and Warnings start as empty lists. The type does not tie their lengths to
        /// N, Bites or any other count.
        /// </summary>
        public List<int> Seq { get; set; } = new();
        public bool Guide { get; set; }
        public List<double> BiteBands { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public double BiteM { get; set; }
        public int Slots { get; set; }
        public int Par12 { get; set; }
    }
    /// <summary>
    /// Kind, Layout and Name are nullable strings, with KindName and LayoutName beside them. Cap is
    /// a flag stored next to CapLen, CapB, CapH and VCap. No logic here clears those values when
    /// Cap is false.
    /// </summary>
    public sealed class TerrainPileWallInfo
    {
        public string? Kind { get; set; }
        public string? KindName { get; set; }
        public string? Layout { get; set; }
        public string? LayoutName { get; set; }
        public string? Name { get; set; }
        public double D { get; set; }
        public double Gap { get; set; }
        public double Row { get; set; }
        public int Rows { get; set; }
        public int N { get; set; }
        public double SumLen { get; set; }
        public double MaxLen { get; set; }
        public double Len { get; set; }
        public double Seg { get; set; }
        public int Segs { get; set; }
        public int Splices { get; set; }
        public double VPile { get; set; }
        public bool Cap { get; set; }
        public double CapLen { get; set; }
        public double CapB { get; set; }
        public double CapH { get; set; }
        public double VCap { get; set; }
        public double FaceArea { get; set; }
        public double WallLen { get; set; }
        public double EmbedMin { get; set; }
    }
    /// <summary>
    /// Type, Name and Mode are nullable strings. N, Corners and Contact are ints, and the remaining
    /// measures are doubles defaulting to 0.
    /// </summary>
    public sealed class TerrainSheetInfo
    {
        public string? Type { get; set; }
        public string? Name { get; set; }
        public int N { get; set; }
        public int Corners { get; set; }
        public double SumLen { get; set; }
        public double MaxLen { get; set; }
        public double Len { get; set; }
        public double T { get; set; }
        public double Area { get; set; }
        public double WallLen { get; set; }
        public double EmbedMin { get; set; }
        public double Kg { get; set; }
        public int Contact { get; set; }
        public string? Mode { get; set; }
    }
    /// <summary>
    /// Ok is a plain bool, but Feasible is a nullable bool, so a null Feasible stays distinct from
    /// false. All list members start empty.
    /// </summary>
    public sealed class TerrainShoreInfo
    {
        public bool Ok { get; set; }
        public string? Mode { get; set; }
        public string? ModeName { get; set; }
        public string? Recommended { get; set; }
        public bool Auto { get; set; }
        public int Kingposts { get; set; }
        public int OnPile { get; set; }
        public int Temp { get; set; }
        public double SteelT { get; set; }
        public double Angle { get; set; }
        public double MaxGap { get; set; }
        public List<TerrainShoreLevelInfo> Levels { get; set; } = new();
        public int Piles { get; set; }
        public double MaxCant { get; set; }
        public int Cross { get; set; }
        public List<TerrainShoreOption> Options { get; set; } = new();
        public int Obs { get; set; }
        /// <summary>
        /// Locked and Axes are separate: the flag can be true while Axes is null, because nothing
        /// here links them.
        /// </summary>
        public bool Locked { get; set; }
        public TerrainShoreLock? Axes { get; set; }
        public bool Manual { get; set; }
        /// <summary>
        /// Qty and Pieces share the TerrainShoreQty shape but are separate lists that are filled on
        /// their own.
        /// </summary>
        public List<TerrainShoreQty> Qty { get; set; } = new();
        public List<TerrainShoreQty> Pieces { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public bool? Feasible { get; set; }
        public List<double> Stages { get; set; } = new();

        public List<TerrainShoreClash> Clashes { get; set; } = new();
        public double Gap { get; set; }
        public List<TerrainShoreMemberInfo> Members { get; set; } = new();
        /// <summary>
        /// KpIds and Kps are separate lists, and nothing keeps their lengths or ids in step.
        /// </summary>
        public List<string> KpIds { get; set; } = new();
        public List<TerrainShoreKpInfo> Kps { get; set; } = new();
        public double KpT { get; set; }
        public double KpLen { get; set; }
        public string? KpSec { get; set; }
        public List<TerrainShoreWalerInfo> Walers { get; set; } = new();
        public double TempD { get; set; }
        public double TempLen { get; set; }
    }
    /// <summary>
    /// P starts as a two-element array of zeros. On defaults to true and Mod to false. Dbl, Gap and
    /// Lv are nullable, so a waler can leave them unset.
    /// </summary>
    public sealed class TerrainShoreWalerInfo
    {
        public double[] P { get; set; } = new double[2];
        public int K { get; set; }
        public double Len { get; set; }
        public bool On { get; set; } = true;
        public bool Mod { get; set; }
        public bool? Dbl { get; set; }
        public double? Gap { get; set; }
        public List<int>? Lv { get; set; }
    }
    /// <summary>
    /// K defaults to "strut" rather than an empty string, so a member created without setting K
    /// reads as that value. Lv, Jack and Seg stay null unless set.
    /// </summary>
    public sealed class TerrainShoreMemberInfo
    {
        public string Id { get; set; } = "";
        public string K { get; set; } = "strut";
        public double Len { get; set; }
        public double Ang { get; set; }
        public List<int>? Lv { get; set; }
        public int Layer { get; set; }
        public string? Jack { get; set; }
        public double? Seg { get; set; }
    }
    /// <summary>
    /// Kind and Obs default to empty strings, so neither is null on construction. X, Y and Z hold
    /// three coordinates defaulting to 0.
    /// </summary>
    public sealed class TerrainShoreClash
    {
        public string Kind { get; set; } = "";
        public string Obs { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
    /// <summary>
    /// Pile is nullable, so an entry without a pile reference keeps null. Sup starts as an empty
    /// list.
    /// </summary>
    public sealed class TerrainShoreKpInfo
    {
        public string Id { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public string? Pile { get; set; }
        public List<string> Sup { get; set; } = new();
    }
    /// <summary>
    /// Int member counts such as Struts, Ties, Jacks, Brk and Con sit beside double pairs such as
    /// Strut and StrutT or Waler and WalerT. RemoveZ is nullable, so an unset value is null rather
    /// than 0.
    /// </summary>
    public sealed class TerrainShoreLevelInfo
    {
        public double Z { get; set; }
        public double Install { get; set; }
        public int Struts { get; set; }
        public int Corners { get; set; }
        public int Knees { get; set; }
        public int Ties { get; set; }
        public string? Sec { get; set; }
        public string? Wsec { get; set; }
        public bool Dbl { get; set; }
        public double? RemoveZ { get; set; }
        public double SteelT { get; set; }
        public double Strut { get; set; }
        public double StrutT { get; set; }
        public double Tie { get; set; }
        public double TieT { get; set; }
        public double Waler { get; set; }
        public double WalerT { get; set; }
        public double Corner { get; set; }
        public double CornerT { get; set; }
        public double Knee { get; set; }
        public double KneeT { get; set; }
        public int Jacks { get; set; }
        public int Clamps { get; set; }
        public int Splices { get; set; }
        public double FillM3 { get; set; }
        public int Brk { get; set; }
        public double BrkT { get; set; }
        public int Con { get; set; }
        public double ConT { get; set; }
    }
    /// <summary>
    /// Ok and Feasible are separate plain bools here, unlike the nullable Feasible on the shoring
    /// report. Score is a double, and Note is nullable.
    /// </summary>
    public sealed class TerrainShoreOption
    {
        public string Mode { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Ok { get; set; }
        public bool Feasible { get; set; }
        public int NeedCorner { get; set; }
        public double Strut { get; set; }
        public double SteelT { get; set; }
        public int Kingposts { get; set; }
        public int OnPile { get; set; }
        public int Temp { get; set; }
        public double Score { get; set; }
        public string? Note { get; set; }
        public int Cross { get; set; }
        public int Clashes { get; set; }
    }
    /// <summary>
    /// Item and Unit default to empty strings, Qty and T default to 0, and Note defaults to null.
    /// </summary>
    public sealed class TerrainShoreQty
    {
        public string Item { get; set; } = "";
        public double Qty { get; set; }
        public string Unit { get; set; } = "";
        public double T { get; set; }
        public string? Note { get; set; }
    }
    /// <summary>
    /// Ok comes with a nullable Reason, a Scanned count and a FromSelection flag. The model, slab
    /// and struct selection types below repeat this shape.
    /// </summary>
    public sealed class TerrainPilesSel
    {
        public List<TerrainShorePile> Piles { get; set; } = new();
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public int Scanned { get; set; }
        public bool FromSelection { get; set; }
    }
    /// <summary>
    /// Added, Removed and Moved are nullable lists, unlike most lists in this file, so a caller
    /// must null-check them before iterating. Man is also nullable.
    /// </summary>
    public sealed class TerrainShoreRepick
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public TerrainShoreManual? Man { get; set; }
        public int Changed { get; set; }
        public string? Text { get; set; }
        public bool Auto { get; set; }
        public List<string>? Added { get; set; }
        public List<string>? Removed { get; set; }
        public List<string>? Moved { get; set; }
    }
    /// <summary>
    /// Manual, Levels, Report and Warnings are all nullable. ReplaceLevels is a separate flag that
    /// the type does not tie to Levels being set.
    /// </summary>
    public sealed class TerrainShoreModelSel
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public TerrainShoreManual? Manual { get; set; }
        public List<TerrainShoreLevel>? Levels { get; set; }
        public bool ReplaceLevels { get; set; }
        public TerrainShoreModelReport? Report { get; set; }
        public List<string>? Warnings { get; set; }
        public int Scanned { get; set; }
        public bool FromSelection { get; set; }
    }

    /// <summary>
    /// Holds per-kind counts plus Skipped, all defaulting to 0. Levels and ByName are nullable and
    /// stay null until assigned.
    /// </summary>
    public sealed class TerrainShoreModelReport
    {
        public int Scanned { get; set; }
        public int Used { get; set; }
        public int Walers { get; set; }
        public int Struts { get; set; }
        public int Ties { get; set; }
        public int Corners { get; set; }
        public int Knees { get; set; }
        public int Kps { get; set; }
        public int Skipped { get; set; }
        public List<double>? Levels { get; set; }
        public Dictionary<string, int>? ByName { get; set; }
    }

    /// <summary>
    /// Groups, Used, Levels and Warnings all start empty. Layers2 is a plain flag, and Source and
    /// Sec are nullable.
    /// </summary>
    public sealed class TerrainShoreSlabSel
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public string? Source { get; set; }
        public int Scanned { get; set; }
        public bool FromSelection { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
        public string? Sec { get; set; }
        public bool Layers2 { get; set; }
        public List<TerrainShoreSlabGroup> Groups { get; set; } = new();
        public List<double> Used { get; set; } = new();
        public List<TerrainShoreSlabLevel> Levels { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// Ids and Names are two separate lists. The type does not make them equal in length or relate
    /// either of them to Count.
    /// </summary>
    public sealed class TerrainShoreSlabGroup
    {
        public List<string> Ids { get; set; } = new();
        public List<string> Names { get; set; } = new();
        public double Top { get; set; }
        public double Bot { get; set; }
        public double Thick { get; set; }
        public double Area { get; set; }
        public double Cover { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Kind defaults to "slab". SlabTop and Clear are nullable and can be left unset, while Z and
    /// Install are always numbers.
    /// </summary>
    public sealed class TerrainShoreSlabLevel
    {
        public string Kind { get; set; } = "slab";
        public double Z { get; set; }
        public double? SlabTop { get; set; }
        public double? Clear { get; set; }
        public string? Note { get; set; }
        public double Install { get; set; }
        public string? Sec { get; set; }
    }

    /// <summary>
    /// Counts is nullable while Obs starts empty. Edge and EdgeKeep are independent ints, and no
    /// relation between them is kept here.
    /// </summary>
    public sealed class TerrainStructSel
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public TerrainStructCounts? Counts { get; set; }
        public int Scanned { get; set; }
        public int Edge { get; set; }
        public int EdgeKeep { get; set; }
        public bool FromSelection { get; set; }
        public List<TerrainShoreObs> Obs { get; set; } = new();
    }

    /// <summary>
    /// Plain per-category tallies, all 0 until set.
    /// </summary>
    public sealed class TerrainStructCounts
    {
        public int Col { get; set; }
        public int Wall { get; set; }
        public int Beam { get; set; }
    }

    /// <summary>
    /// Stats and Skipped are built with the default string comparer, which is ordinal and
    /// case-sensitive, so keys that differ only in case are counted separately. Outline holds
    /// double arrays whose length the type does not fix.
    /// </summary>
    public sealed class TerrainPartsSel
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public List<TerrainPitPart> Parts { get; set; } = new();
        public double Bottom { get; set; }
        public List<double[]> Outline { get; set; } = new();
        public int Count { get; set; }
        public bool NoCat { get; set; }
        public Dictionary<string, int> Stats { get; set; } = new();
        public Dictionary<string, int> Skipped { get; set; } = new();
    }

    /// <summary>
    /// GMin and GMax are nullable while ZMin and ZMax are not. Poly is a list of double arrays with
    /// no fixed length per entry, and Tag defaults to an empty string.
    /// </summary>
    public sealed class TerrainDrawnPit
    {
        public string Tag { get; set; } = "";
        public double ZMin { get; set; }
        public double ZMax { get; set; }
        public double? GMin { get; set; }
        public double? GMax { get; set; }
        public List<double[]> Poly { get; set; } = new();
    }

    /// <summary>
    /// Ok comes with a nullable Reason, plus a polygon that starts empty, a Bottom value and a
    /// Count.
    /// </summary>
    public sealed class TerrainSelectionPit
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public List<double[]> Poly { get; set; } = new();
        public double Bottom { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Points and Faces start empty. Nothing here checks the int arrays in Faces against the Points
    /// list or its length.
    /// </summary>
    public sealed class TerrainGroundSel
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public int Count { get; set; }
        public List<double[]> Points { get; set; } = new();
        public List<int[]> Faces { get; set; } = new();
    }
}
