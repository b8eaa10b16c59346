/*
 * Holds one estimate project's identity, location, labor price choice, the regulation codes used
 * for each cost kind and summary counts, plus two read-only display names that are looked up from
 * registries by the stored codes.
 */
using System;
using GalvoFen.Models;

namespace GalvoFen.Estimate
{
    public class ProjectInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string ProvinceCode { get; set; } = "";
        /// <summary>
        /// Unlike the other string properties, WardCode has no initializer, so it starts as null
        /// and readers must allow for that.
        /// </summary>
        public string WardCode { get; set; }
        public bool AutoApplyLocalPrice { get; set; } = true;
        public string LaborRegion { get; set; } = "";
        public LaborPriceLevel LaborPriceLevel { get; set; } = LaborPriceLevel.Avg;
        public string WorkType { get; set; } = "";
        public string ConsultingRegulationCode { get; set; } = "";
        public string ProjectMgmtRegulationCode { get; set; } = "";
        public string OtherCostRegulationCode { get; set; } = "";
        public string MachineShiftRegulationCode { get; set; } = "";
        public int VersionCount { get; set; }
        public int ItemCount { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Both display names are recomputed from the current code on every read; nothing is
        /// cached.
        /// </summary>
        public string WorkTypeDisplay => WorkTypeRegistry.DisplayName(WorkType);
        public string ProvinceDisplay => ProvinceRegistry.DisplayName(ProvinceCode);
    }
}
