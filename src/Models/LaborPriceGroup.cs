using System;
using System.Collections.Generic;

namespace GalvoFen.Models
{
    /// <summary>
    /// Labour rate range (min-max) for one grade.
    /// </summary>
    public sealed class LaborRateRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
        /// <summary>Average of minimum and maximum.</summary>
        public double Avg => (Min + Max) / 2.0;

        /// <summary>Picks Min / Max / Average according to the level.</summary>
        public double Pick(LaborPriceLevel level) => level switch
        {
            LaborPriceLevel.Min => Min,
            LaborPriceLevel.Max => Max,
            _ => Avg,
        };
    }

    /// <summary>Labour price group with rate ranges per grade.</summary>
    public class LaborPriceGroupEntity
    {
        public string Id { get; set; } = "";
        /// <summary>Regulation the rates come from, e.g. TT13/2021.</summary>
        public string RegulationCode { get; set; } = "TT13/2021";
        /// <summary>Group code.</summary>
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string SourceLabel { get; set; } = "";
        public DateTime EffectiveDate { get; set; } = new DateTime(2021, 10, 15);
        /// <summary>JSON map: GradeName → LaborRateRange.</summary>
        public string RangesJson { get; set; } = "{}";

        public Dictionary<string, LaborRateRange> ParseRanges()
        {
            try
            {
                // Malformed JSON, null, or the literal null all return an empty map instead of
                // throwing, so a bad row quietly loses its ranges.
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, LaborRateRange>>(RangesJson ?? "{}")
                       ?? new Dictionary<string, LaborRateRange>();
            }
            catch { return new Dictionary<string, LaborRateRange>(); }
        }

        /// <summary>
        /// A null map is written out as "{}", which ParseRanges reads back as an empty dictionary.
        /// </summary>
        public static string SerializeRanges(Dictionary<string, LaborRateRange> r)
            => System.Text.Json.JsonSerializer.Serialize(r ?? new Dictionary<string, LaborRateRange>());
    }
}
