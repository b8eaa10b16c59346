using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalvoFen.Models
{
    /// <summary>
    /// Hồ sơ thông số CA MÁY & thiết bị — TT13: số ca/năm (nca), khấu hao (dkh), sửa chữa (dsc),
    /// giá ca khấu hao, giá ca gốc (G), nhiên liệu/điện + nhân công điều khiển.
    /// </summary>
    public sealed class MachineFuel
    {
        public string Type { get; set; } = "diesel"; // diesel | gasoline | electric
        /// <summary>
        /// Unit follows Type: litres per shift for fuel, kWh per shift for electric.
        /// </summary>
        public double Qty { get; set; }              // lít/ca hoặc kWh/ca
    }

    public sealed class MachineOperator
    {
        public int Count { get; set; } = 1;
        /// <summary>
        /// Roman-numeral group label; Grade uses the same "x/y" text as labour grades.
        /// </summary>
        public string Group { get; set; }  // "I"…"VIII"
        public string Role { get; set; }   // "Vận hành" | "Phụ"
        public string Grade { get; set; } = "";
    }

    public class MachineShiftSpecEntity
    {
        public string Id { get; set; } = "";
        public string RegulationCode { get; set; } = "TT13/2021";  // Bộ luật áp dụng
        public string Code { get; set; } = "";                     // TT13.CX.31301
        public string Name { get; set; } = "";                     // Máy trộn bê tông
        public string GroupName { get; set; } = "";                // Máy trộn-vận chuyển bê tông
        public string FullName { get; set; } = "";                 // + công suất (Loại 80-250L)
        public int Chapter { get; set; } = 1;

        // Ngày hiệu lực của hồ sơ.
        public DateTime EffectiveDate { get; set; } = new DateTime(2021, 10, 15);
        public int Nca { get; set; }               // số ca/năm
        public double Dkh { get; set; }            // khấu hao %/năm
        /// <summary>
        /// Dkh and Dsc are annual percentages spread over Nca shifts per year.
        /// </summary>
        public double Dsc { get; set; }            // sửa chữa %/năm
        public double Gk { get; set; }             // giá ca khấu hao (đồng/ca)
        /// <summary>
        /// Base shift price; Gk is the depreciation portion, both in đồng per shift.
        /// </summary>
        public double G { get; set; }              // giá ca gốc G (đồng/ca)
        public string FuelsJson { get; set; } = "[]";     // [{type,qty}] nhiên liệu/điện
        public string OperatorsJson { get; set; } = "[]"; // [{count,group,role,grade}]

        /// <summary>
        /// Bad or null JSON yields an empty list rather than an exception, so a corrupt row shows
        /// no fuels.
        /// </summary>
        public List<MachineFuel> ParseFuels()
        {
            try { return JsonSerializer.Deserialize<List<MachineFuel>>(FuelsJson ?? "[]") ?? new(); }
            catch { return new(); }
        }
        /// <summary>
        /// Same fallback as ParseFuels: any parse failure gives an empty crew list.
        /// </summary>
        public List<MachineOperator> ParseOperators()
        {
            try { return JsonSerializer.Deserialize<List<MachineOperator>>(OperatorsJson ?? "[]") ?? new(); }
            catch { return new(); }
        }
        /// <summary>
        /// Null lists are written as "[]" so the stored JSON always parses back.
        /// </summary>
        public static string SerializeFuels(List<MachineFuel> f) => JsonSerializer.Serialize(f ?? new());
        public static string SerializeOperators(List<MachineOperator> o) => JsonSerializer.Serialize(o ?? new());
    }
}
