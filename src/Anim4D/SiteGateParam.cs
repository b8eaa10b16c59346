using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Cổng công trường (cánh, trụ, biển hiệu). Các giá trị tùy chọn đọc qua
    /// getter <c>*Eff</c> với mặc định của engine.
    /// </summary>
    public sealed class SiteGateParam
    {
        /// <summary>
        /// Type keeps only these three values; Normalize turns anything else into Swing.
        /// </summary>
        public const string Swing = "swing";
        public const string Slide = "slide";
        public const string Fold = "fold";

        /// <summary>Góc mở tối đa của cổng xếp (độ).</summary>
        public const double FoldMaxDeg = 84d;

        public double? PostH { get; set; }
        public int? Leaves { get; set; }
        /// <summary>Kiểu trụ "box" | "truss" (null = theo Type).</summary>
        public string? PostKind { get; set; }
        public bool? Foot { get; set; }
        public double? FootW { get; set; }
        public double? FootH { get; set; }
        /// <summary>Màu SỌC trên dải trụ — engine mặc định #0b3a5a.</summary>
        public string? StripeColor { get; set; }
        /// <summary>Ruột dải trụ.</summary>
        public string? MidColor { get; set; }

        public double? SignSideW { get; set; }

        /// <summary>Mặt BÊN dải biển hiệu.</summary>
        public string? SignSideColor { get; set; }
        public string? Logo { get; set; }
        public string? LogoName { get; set; }
        public int? LogoPx { get; set; }
        public int? LogoPy { get; set; }

        /// <summary>"left" | "right" — legacy.</summary>
        public string? LogoAt { get; set; }
        /// <summary>Ảnh logo bên trái.</summary>
        public string? LogoL { get; set; }
        public string? LogoLName { get; set; }
        public int? LogoLPx { get; set; }
        public int? LogoLPy { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

        [JsonIgnore]
        public bool IsFold => Type == Fold;
        [JsonIgnore]
        public string PostKindEff => PostKind ?? (IsFold ? "truss" : "box");
        [JsonIgnore]
        public bool IsTruss => PostKindEff == "truss";
        /// <summary>
        /// Feet default to on for truss posts and off for box posts.
        /// </summary>
        [JsonIgnore]
        public bool FootEff => Foot ?? IsTruss;
        [JsonIgnore]
        public double FootWEff => FootW ?? 1.0;
        [JsonIgnore]
        public double FootHEff => FootH ?? 0.4;

        /// <summary>
        /// A fold gate with no saved count uses 8 leaves.
        /// </summary>
        [JsonIgnore]
        public int LeavesEff => Leaves ?? 8;

        [JsonIgnore]
        /// <summary>"sign" = dải chữ nằm ngay MẶT CỔNG (truss), "roof"/none = dải chữ LỆCH TRÊN.</summary>
        public bool SignOnFace => IsTruss && Top == "sign";

        /// <summary>
        /// Chiều cao trụ mặc định engine:
        /// • dải lệch TRÊN (roof/none): H + 0,3;
        /// • dải ngang CỔNG: H + TopH − 0,1.
        /// </summary>
        [JsonIgnore]
        public double PostHAuto => SignOnFace ? Math.Round(H + TopH - 0.1, 3) : Math.Round(H + 0.3, 3);

        [JsonIgnore]
        /// <summary>Chiều cao trụ: do người dùng nếu > 0, ngược lại theo Top/Type.</summary>
        public double PostHEff => PostH is double ph && ph > 0 ? ph : PostHAuto;

        /// <summary>Bề rộng một cánh theo Type.</summary>
        [JsonIgnore]
        public double LeafW =>
            Type == Slide ? W + 0.3
            : IsFold ? (W - 0.02) / LeavesEff
            : W / 2 - 0.03;

        /// <summary>Số cánh (slide = 1, swing = 2, fold = LeavesEff).</summary>
        [JsonIgnore]
        public int LeafN => Type == Slide ? 1 : (IsFold ? LeavesEff : 2);

        /// <summary>Cánh dưới đáy khung một chút (thiếu khung ở đáy).</summary>
        [JsonIgnore]
        public double LeafH => Math.Max(0.5, H - 0.05);

        // ---- cổng XẾP ---------------------------------------------------------

        /// <summary>Số tấm gấp bên TRÁI cửa.</summary>
        [JsonIgnore]
        public int FoldLeft => (LeavesEff + 1) / 2;
        /// <summary>Số tấm gấp bên PHẢI cửa.</summary>
        [JsonIgnore]
        public int FoldRight => LeavesEff - FoldLeft;

        /// <summary>
        /// Bề rộng dành cho chữ trên biển hiệu — trừ mặt bên, hoặc chỗ cho logo khi không có mặt bên.
        /// </summary>
        [JsonIgnore]
        public double SignTextSpan
        {
            get
            {
                var sp = SignSideEff;
                double ts = SignSpan - 2 * sp;
                // Side faces already leave room, so logos only take width when there are no side
                // faces.
                if (sp > 0 || (Logo == null && LogoL == null)) return ts;
                double lw = 0;
                if (Logo != null)
                    lw = Math.Max(lw, Math.Min(ts * 0.2, TopH * 0.8 * AspectOf(LogoPx, LogoPy)));
                if (LogoL != null)
                    lw = Math.Max(lw, Math.Min(ts * 0.2, TopH * 0.8 * AspectOf(LogoLPx, LogoLPy)));
                // After a logo and its margin on each side are taken off, the text keeps at least
                // 40% of the span.
                return Math.Max(ts * 0.4, ts - 2 * (lw + TopH * 0.15));
            }
        }

        [JsonIgnore]
        public double SignSpan => W + 2 * PostW + (SignOnFace ? 0.1 : 0.2);
        [JsonIgnore]
        public double SignSideEff =>
            SignSideW is double s && s >= 0.05 ? Math.Min(s, SignSpan / 4) : 0.0;
        [JsonIgnore]
        public string StripeColorEff => StripeColor ?? "#0b3a5a";
        [JsonIgnore]
        public string MidColorEff => MidColor ?? "#b8bec4";
        [JsonIgnore]
        public string SignSideColorEff => SignSideColor ?? "#b8bec4";

        public static double AspectOf(int? px, int? py) =>
            px is int a && py is int b && a > 0 && b > 0 ? Math.Round((double)a / b, 4) : 1.0;

        public string Type { get; set; } = Swing;
        public double W { get; set; } = 6.0;
        public double H { get; set; } = 2.4;

        /// <summary>Trụ + mép khung + nẹp biển hiệu.</summary>
        public double PostW { get; set; } = 0.4;

        public string PostColor { get; set; } = "#0d47a1";

        /// <summary>"sheet" = tấm đặc; "bar" = nan dọc; "mesh" = lưới; "band" = dải.</summary>
        public string LeafStyle { get; set; } = "sheet";

        /// <summary>Engine mặc định #1e88e5.</summary>
        public string LeafColor { get; set; } = "#1e88e5";

        public string FrameColor { get; set; } = "#263238";

        /// <summary>"sign" = dải chữ nâng trên khung; "roof" = mái; "none" = không có.</summary>
        public string Top { get; set; } = "sign";

        public double TopH { get; set; } = 1.0;
        public double TopD { get; set; } = 0.5;
        public string TopColor { get; set; } = "#0d47a1";
        public string SignText { get; set; } = "CÔNG TRƯỜNG XÂY DỰNG";
        public string SignFont { get; set; } = "Arial";
        public bool SignBold { get; set; } = true;
        public string SignTextColor { get; set; } = "#ffffff";
        public SiteLedParam SignLed { get; set; } = new();

        /// <summary>Mẫu cổng xếp kiểu Revit.</summary>
        public static SiteGateParam RevitLike() => new()
        {
            Type = Fold, W = 6.3, H = 4.5, PostW = 0.3, PostColor = "#eceff1",
            LeafStyle = "band", LeafColor = "#2f80b7", FrameColor = "#f2f4f5",
            Top = "sign", TopH = 0.9, TopD = 0.12, TopColor = "#2f80b7", SignText = "",
            Leaves = 8, SignSideW = 1.4, SignSideColor = "#b8bec4",
        };

        public void Normalize()
        {
            // Type must be fixed first, because Leaves, PostKind and Foot below depend on IsFold.
            Type = Type is Slide or Fold ? Type : Swing;
            W = SiteParamKit.Clamp(W, 1, 30, 6);
            H = SiteParamKit.Clamp(H, 1, 8, 2.4);
            PostW = SiteParamKit.Clamp(PostW, 0.08, 2, 0.4);
            PostColor = SiteRouteBand.NormHex(PostColor) ?? "#0d47a1";
            LeafStyle = LeafStyle is "bar" or "mesh" or "band" ? LeafStyle : "sheet";
            LeafColor = SiteRouteBand.NormHex(LeafColor) ?? "#1e88e5";
            FrameColor = SiteRouteBand.NormHex(FrameColor) ?? "#263238";
            Top = Top is "sign" or "roof" ? Top : "none";
            TopH = SiteParamKit.Clamp(TopH, 0.2, 6, 1);
            TopD = SiteParamKit.Clamp(TopD, 0.05, 8, 0.5);
            TopColor = SiteRouteBand.NormHex(TopColor) ?? "#0d47a1";
            SignText = SiteParamKit.CleanText(SignText, "");
            SignFont = string.IsNullOrWhiteSpace(SignFont) ? "Arial" : SignFont.Trim();
            SignTextColor = SiteRouteBand.NormHex(SignTextColor) ?? "#ffffff";
            (SignLed ??= new()).Normalize();
            if (Leaves is int ln)
                Leaves = Math.Clamp(ln, 2, 24);
            if (!IsFold) Leaves = null;
            PostKind = PostKind is "box" or "truss" ? PostKind : null;
            // A PostKind equal to its type default is stored as null, so it keeps following Type
            // if Type changes later.
            if (PostKind == (IsFold ? "truss" : "box")) PostKind = null;
            if (FootW is double fw)
                FootW = double.IsFinite(fw) ? Math.Round(Math.Clamp(fw, 0.3, 4), 3) : (double?)null;
            if (FootH is double fh)
                FootH = double.IsFinite(fh) ? Math.Round(Math.Clamp(fh, 0.1, 3), 3) : (double?)null;
            // This must come after PostKind is settled, because Foot is compared with the resolved
            // post kind and is cleared when it matches that default.
            if (Foot == (PostKindEff == "truss")) Foot = null;
            StripeColor = SiteRouteBand.NormHex(StripeColor);
            MidColor = SiteRouteBand.NormHex(MidColor);
            // Stripe and mid colours only apply to band leaves; other styles drop them.
            if (LeafStyle != "band") { StripeColor = null; MidColor = null; }
            if (SignSideW is double s)
                SignSideW = double.IsFinite(s) && s >= 0.05 ? Math.Round(Math.Clamp(s, 0.05, 10), 3) : (double?)null;
            SignSideColor = SiteRouteBand.NormHex(SignSideColor);

            // Logo cũ đặt bên trái → chuyển sang LogoL.
            if (LogoAt == "left" && !string.IsNullOrWhiteSpace(Logo))
            {
                if (string.IsNullOrWhiteSpace(LogoL))
                {
                    LogoL = Logo; LogoLName = LogoName; LogoLPx = LogoPx; LogoLPy = LogoPy;
                }
                Logo = null;
            }
            // LogoAt is always cleared, so only Logo and LogoL describe logos after this.
            LogoAt = null;

            if (string.IsNullOrWhiteSpace(Logo))
            {
                Logo = LogoName = null;
                LogoPx = LogoPy = null;
            }
            else
            {
                Logo = Logo.Trim();
                if (string.IsNullOrWhiteSpace(LogoName)) LogoName = null;
            }
            if (string.IsNullOrWhiteSpace(LogoL))
            {
                LogoL = LogoLName = null;
                LogoLPx = LogoLPy = null;
            }
            else
            {
                LogoL = LogoL.Trim();
                if (string.IsNullOrWhiteSpace(LogoLName)) LogoLName = null;
            }
            // This runs last, because PostHAuto depends on the already normalized H, TopH, Top and
            // PostKind. A height equal to the automatic one is stored as null. Any other value is
            // held between H and 20 m, so posts are never shorter than the gate.
            if (PostH is double ph)
                PostH = double.IsFinite(ph) && ph > 0 && Math.Abs(ph - PostHAuto) > 1e-6
                    ? Math.Round(Math.Clamp(ph, H, 20), 3)
                    : (double?)null;
        }
    }
}
