using System.Collections.Generic;

namespace GalvoFen.Models
{
    // BẢNG TÍNH GIÁ DỰ THẦU (Thông tư 09/2024/TT-BXD):
    //
    // A. Đơn giá dự thầu: mỗi dòng Dự thầu = ĐG dự toán × k (k = Hệ số dự thầu,
    //    mặc định 1,0000 = không chênh).
    // B. T = Σ ĐG dự thầu × KL
    // C. NC (chi phí nhân công)     = Σ NC × k
    // D. C (chi phí chung)          = gốc × tỷ lệ %   — GỐC: nhân công (NC) hoặc
    //                                 trực tiếp phí (T) — do Nhà thầu chọn
    // E. LT (nhà tạm)               = T × tỷ lệ %     — khi tính chung
    // F. TT (CV khó xác định KL từ thiết kế) = T × tỷ lệ %
    // G. GT (chi phí gián tiếp)     = C + LT + TT
    // H. TL (thu nhập chịu thuế tính trước) = (T + GT) × tỷ lệ %
    // I. G_dt (giá dự thầu trước thuế) = T + GT + TL
    // J. GTGT                       = G_dt × thuế suất
    // K. GIÁ DỰ THẦU sau thuế       = G_dt + GTGT
    // Nhà tạm tách riêng: LT = G_dt × tỷ lệ % × (1 + VAT), cộng sau GTGT.
    public sealed class BidSummaryResult
    {
        public double Coefficient { get; init; }
        public double T { get; init; }
        public double NC { get; init; }
        public double C { get; init; }
        public double LT { get; init; }
        public double TT { get; init; }
        public double GT { get; init; }
        public double TL { get; init; }
        public double G { get; init; }
        public double Vat { get; init; }
        public double GAfterVat { get; init; }
        public double GrandTotal { get; init; }
        public bool TempWorksSeparate { get; init; } // hiện dòng LT riêng
    }

    public static class BidCalc
    {
        private static double R(double v) => ReportMoney.R(v);

        public static double Coefficient(EstimateProject p) =>
            (p != null && p.BidCoefficient > 0) ? p.BidCoefficient : 1.0; // mặc định k=1.0000

        public static double EstimateUnitPrice(EstimateItem it) =>                      // = Adjusted
            it.Quantity > 1e-9 ? UnitPriceRounding.AdjustedUnitPrice(it) : 0;

        public static double BidUnitPrice(EstimateItem it, double coef) =>                 // ĐG
            R(EstimateUnitPrice(it) * coef);

        public static double BidAmount(EstimateItem it, double coef) =>                  // THANH TIỀN
            it.Quantity > 1e-9 ? R(BidUnitPrice(it, coef) * it.Quantity) : 0;

        public static BidSummaryResult Compute(EstimateProject p)
        {
            double coef = Coefficient(p);
            double T = 0, NC = 0;

            foreach (var it in p.ActiveVersion?.Items ?? new())
            {
                T += BidAmount(it, coef);                          // Σ dự thầu × KL
                // Labour is summed unrounded and rounded once afterwards.
                NC += it.AdjustedLaborCost * coef;                  // NC × k
            }

            double NC_input = R(NC);

            bool sep = p.IsTempWorksSeparate;
            // Overhead base is labour when that basis is chosen, otherwise direct cost T.
            double C = R((p.GeneralCostBasis == GeneralCostBasis.LaborCost ? NC_input : T) * p.GeneralCostRate);
            double TT = R(T * p.UndefinedWorkRate);                  // TT = T × tỷ lệ %
            // Included in indirect cost only when temp works are not separate.
            double LT = sep ? 0 : R(T * p.TempWorksRate);          // E chỉ khi tính chung
            // Sums already-rounded parts, so GT needs no extra rounding.
            double GT = C + LT + TT;                               // G
            double TL = R((T + GT) * p.TaxableProfitRate);                        // H
            double G = T + GT + TL;                                   // I
            double vat = R(G * p.VatRate);                          // J
            double gAfterVat = G + vat;                               // K
            // Nhà tạm tách riêng: G_dt × tỷ lệ × (1 + VAT), cộng sau thuế.
            double lt = sep ? R(G * p.TempWorksRate * (1 + p.VatRate)) : 0;
            double grand = gAfterVat + lt;                     // GIÁ DỰ THẦU

            return new BidSummaryResult
            {
                Coefficient = coef, T = T, NC = NC_input, C = C, LT = sep ? lt : LT, TT = TT,
                GT = GT, TL = TL, G = G, Vat = vat,
                GAfterVat = gAfterVat, GrandTotal = grand,
                TempWorksSeparate = sep
            };
        }

        /// <summary>
        /// Các dòng bảng tổng hợp giá dự thầu (STT | Nội dung | Công thức | Giá trị).
        /// </summary>
        public static List<ConstructionLine> Lines(EstimateProject p, BidSummaryResult r)
        {
            var list = new List<ConstructionLine>();
            string B = ConstructionSummaryLines.GeneralCostBaseSymbol(p);     // B = NC | T
            bool sep = r.TempWorksSeparate;
            void Line(string stt, string content, string formula, double value, string symbol, ConstructionLineKind kind = ConstructionLineKind.Item) =>
                list.Add(new ConstructionLine { Stt = stt, Content = content, Formula = formula, Value = value, Symbol = symbol, Kind = kind });

            Line("1", "Chi phí trực tiếp dự thầu",
                 $"Σ ĐG dự thầu × KL (k = {r.Coefficient:N4})", r.T, "T");
            // The labour sub-line is shown only when labour is the overhead base.
            if (B == "NC")
                Line("", "- Trong đó chi phí nhân công",
                     "Σ nhân công × k", r.NC, "NC");

            Line("2", "Chi phí chung", $"{B} × {p.GeneralCostRate:P2}", r.C, "C");

            // Numbering continues from 3 and skips the temp-works item when it is separate, so
            // numbers stay consecutive.
            int i = 3;
            if (!sep) Line((i++).ToString(), "Nhà tạm, lán trại",
                          $"T × {p.TempWorksRate:P2}", r.LT, "LT");
            Line((i++).ToString(), "CV không xác định được khối lượng từ thiết kế",
                 $"T × {p.UndefinedWorkRate:P2}", r.TT, "TT");

            // Unnumbered subtotal; its formula text drops LT when temp works are separate.
            Line("", "Chi phí gián tiếp",
                 sep ? "C + TT" : "C + LT + TT",
                 r.GT, "GT", ConstructionLineKind.Total);

            Line((i++).ToString(), "Thu nhập chịu thuế tính trước",
                 $"(T + GT) × {p.TaxableProfitRate:P2}", r.TL, "TL");
            Line((i++).ToString(), "Giá dự thầu trước thuế", "T + GT + TL",
                 r.G, "G_dt", ConstructionLineKind.Total);

            Line((i++).ToString(), "Thuế giá trị gia tăng",
                 $"G_dt × {p.VatRate:P0}", r.Vat, "GTGT");

            if (!sep)
            {
                Line("", "GIÁ DỰ THẦU (sau thuế)", "G_dt + GTGT",
                     r.GrandTotal, "G_DT", ConstructionLineKind.GrandTotal);
            }
            else
            {
                Line("", "Giá dự thầu sau thuế (chưa gồm nhà tạm)",
                     "G_dt + GTGT", r.GAfterVat, "", ConstructionLineKind.Total);

                // Separate temp works get the next number after VAT, matching their late addition
                // in Compute.
                Line((i++).ToString(), "Chi phí nhà tạm để ở và điều hành thi công",
                     $"G_dt × {p.TempWorksRate:P2} × (1 + {p.VatRate:P0})",
                     r.LT, "LT");

                Line("", "GIÁ DỰ THẦU (sau thuế, gồm nhà tạm)", "G_dt + GTGT + LT",
                     r.GrandTotal, "G_DT", ConstructionLineKind.GrandTotal);
            }

            return list;
        }
    }
}
