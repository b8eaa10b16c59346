/*
 * Holds the settings for free-standing site decorations: an LED text board, a picture board with
 * an optional row of lamps, and the camera stored with the picture board. All three are serialized
 * with System.Text.Json, and unmatched JSON properties are kept in their Extra dictionaries.
 * Derived values such as module counts, lamp count and image DPI are computed [JsonIgnore]
 * properties. Each param class has a Normalize method that puts every field back into a range or
 * to its default. The camera has no Normalize of its own. SiteDecorParam.Normalize drops it when
 * it is invalid or when the image is gone.
 */
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Biển LED đứng NỔI KHÔNG CẦN CỔNG — chữ chạy (marquee) hoặc chữ đứng.
    /// </summary>
    public sealed class SiteBoardParam
    {
        /// <summary>
        /// Width and height are in metres. The defaults are exact multiples of the 0.32 × 0.16 m
        /// module step, which gives 12 × 6 modules.
        /// </summary>
        public double W { get; set; } = 3.84;
        public double H { get; set; } = 0.96;

        /// <summary>"posts" (trụ ở 2 mép) hay "wall" (hộp treo thẳng tường).</summary>
        public string Mount { get; set; } = "posts";

        public double Elev { get; set; } = 2.2;
        public string Text { get; set; } = "AN TOÀN LÀ TRÊN HẾT";

        /// <summary>"marquee" (chữ chạy) | "static" (chữ đứng).</summary>
        public string Mode { get; set; } = "marquee";

        public string Color { get; set; } = "#ffb300";
        public string Bg { get; set; } = "#000000";
        public double Speed { get; set; } = 1.5;
        public string Font { get; set; } = "Arial";
        public bool Bold { get; set; } = true;
        public double Power { get; set; } = 1.1;

        /// <summary>
        /// System.Text.Json puts unmatched properties here when it reads the file and writes them
        /// back out when it saves, so keys this class does not know survive a load and save.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

        /// <summary>
        /// The 1e-6 keeps exact multiples from rounding up because of float error. For example, W =
        /// 3.84 gives 3.84 / 0.32 ≈ 12.0000001, which becomes 12 after the epsilon and not 13. A
        /// board narrower than one module still counts 1.
        /// </summary>
        [JsonIgnore]
        /// <summary>Số module LED theo bước 0.32 × 0.16 m.</summary>
        public int ModX => Math.Max(1, (int)Math.Ceiling(W / 0.32 - 1e-6));
        [JsonIgnore]
        public int ModY => Math.Max(1, (int)Math.Ceiling(H / 0.16 - 1e-6));

        /// <summary>
        /// Mount and Mode keep only their one other accepted value ("wall", "static"). Anything
        /// else, including null, becomes the default. Colours fall back to their defaults when
        /// NormHex returns null. Speed and Power pass a fifth argument to Clamp, while the other
        /// numbers use only range and default.
        /// </summary>
        public void Normalize()
        {
            W = SiteParamKit.Clamp(W, 0.3, 30, 3.84);
            H = SiteParamKit.Clamp(H, 0.16, 10, 0.96);
            Mount = Mount == "wall" ? "wall" : "posts";
            Elev = SiteParamKit.Clamp(Elev, 0, 100, 2.2);
            Text = SiteParamKit.CleanText(Text, " ");
            Mode = Mode == "static" ? "static" : "marquee";
            Color = SiteRouteBand.NormHex(Color) ?? "#ffb300";
            Bg = SiteRouteBand.NormHex(Bg) ?? "#000000";
            Speed = SiteParamKit.Clamp(Speed, 0.1, 10, 1.5, 2);
            Font = string.IsNullOrWhiteSpace(Font) ? "Arial" : Font!.Trim();
            Power = SiteParamKit.Clamp(Power, 0.2, 4, 1.1, 2);
        }
    }

    /// <summary>
    /// Camera của bảng hình ảnh (component.cam, .galvofenanim) — vị trí (P), điểm
    /// nhìn (T) và góc nhìn. Không hợp lệ khi có tọa độ không hữu hạn hoặc P trùng T.
    /// </summary>
    public sealed class SiteDecorCam
    {
        public string Name { get; set; } = "";
        public double Px { get; set; }
        public double Py { get; set; }
        public double Pz { get; set; }
        public double Tx { get; set; }
        public double Ty { get; set; }
        public double Tz { get; set; }
        public double Fov { get; set; } = 60;
        public string? Env { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

        /// <summary>
        /// P and T are compared by the sum of the absolute axis differences. A camera whose
        /// position coincides with its target has no view direction and is reported as invalid.
        /// </summary>
        public bool IsValid =>
               double.IsFinite(Px) && double.IsFinite(Py) && double.IsFinite(Pz)
            && double.IsFinite(Tx) && double.IsFinite(Ty) && double.IsFinite(Tz)
            && Math.Abs(Px - Tx) + Math.Abs(Py - Ty) + Math.Abs(Pz - Tz) > 1e-6;

        /// <summary>
        /// Builds the view object with lower-case keys. Only the field of view is cleaned here: a
        /// non-finite Fov becomes 60, and other values are held to 5..150, so 200 is sent as 150.
        /// Name and Env are not included.
        /// </summary>
        public System.Text.Json.Nodes.JsonObject ToView() => new()
        {
            ["px"] = Px, ["py"] = Py, ["pz"] = Pz,
            ["tx"] = Tx, ["ty"] = Ty, ["tz"] = Tz,
            ["fov"] = Math.Clamp(double.IsFinite(Fov) ? Fov : 60, 5, 150),
        };
    }

    /// <summary>
    /// Bảng hình ảnh (component.deco, .galvofenanim) — NỔI không cổng, có khung,
    /// ảnh nhúng (data-URL) và dãy đèn chiếu.
    /// </summary>
    public sealed class SiteDecorParam
    {
        public const string Cover = "cover", Contain = "contain", Stretch = "stretch";
        public static readonly string[] Fits = { Cover, Contain, Stretch };

        public double W { get; set; } = 4;
        public double H { get; set; } = 2.25;
        public double Elev { get; set; } = 0.4;
        public double Off { get; set; } = 0.03;
        public double FrameW { get; set; } = 0.04;
        public string FrameColor { get; set; } = "#c9ced3";
        public string Fit { get; set; } = Cover;
        public string Bg { get; set; } = "#ffffff";
        public string? Img { get; set; }
        public string? ImgName { get; set; }
        public int? ImgPx { get; set; }
        public int? ImgPy { get; set; }
        public bool Lights { get; set; } = true;
        public string LampSide { get; set; } = "top";
        public double Arm { get; set; } = 0.9;
        public double Watt { get; set; } = 100;

        /// <summary>null = tự đặt ⌈W/2,2 m⌉ (cap 40).</summary>
        public int? LampN { get; set; }

        public string LampColor { get; set; } = "#fff1dc";
        public double Power { get; set; } = 1;
        public SiteDecorCam? Cam { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

        /// <summary>
        /// Allows about one lamp per 2.2 m of width, between 1 and 40. For example, W = 4 gives 4 /
        /// 2.2 ≈ 1.82, which rounds up to 2. W = 4.4 gives exactly 2, because the epsilon stops
        /// float error from pushing it to 3.
        /// </summary>
        [JsonIgnore]
        public int LampAuto => Math.Clamp((int)Math.Ceiling(W / 2.2 - 1e-6), 1, 40);
        /// <summary>
        /// With Lights off this is 0 whatever LampN holds. Otherwise an explicit LampN wins over
        /// the width-based count.
        /// </summary>
        [JsonIgnore]
        public int LampNEff => !Lights ? 0 : (LampN ?? LampAuto);
        /// <summary>W/H của bảng.</summary>
        [JsonIgnore]
        public double Aspect => H > 0 ? W / H : 1;
        [JsonIgnore]
        public bool HasImg => !string.IsNullOrWhiteSpace(Img);
        /// <summary>DPI = 0.0254 / scale của fit (contain=min, cover/stretch=max).</summary>
        [JsonIgnore]
        public double? Dpi
        {
            // fs is metres per image pixel at the chosen fit, and 0.0254 / fs turns it into pixels
            // per inch. For example, a 4 × 2.25 m board with a 1920 × 1080 image gives fs = 4 /
            // 1920 ≈ 0.00208, so the DPI is about 12.2. The result is null without an image or a
            // positive pixel size.
            get
            {
                if (!HasImg || ImgPx is not int px || ImgPy is not int py || px <= 0 || py <= 0) return null;
                double fs = Fit == Contain ? Math.Min(W / px, H / py) : Math.Max(W / px, H / py);
                return fs > 0 ? 0.0254 / fs : null;
            }
        }

        /// <summary>
        /// Every value other than contain and stretch, including unknown ones, gets the cover
        /// description.
        /// </summary>
        public static string FitName(string f) => f switch
        {
            Contain => "vừa trọn khung, chừa nền",
            Stretch => "kéo giãn",
            _ => "phủ kín khung, cắt bớt phần thừa",
        };

        /// <summary>
        /// The image block must run before the camera check. Clearing the image also clears its
        /// name, its pixel size and the camera. A non-blank image is only trimmed; its content is
        /// not checked. LampN is clamped only when it is set, so null keeps meaning "automatic".
        /// </summary>
        public void Normalize()
        {
            W = SiteParamKit.Clamp(W, 0.2, 60, 4);
            H = SiteParamKit.Clamp(H, 0.2, 30, 2.25);
            Elev = SiteParamKit.Clamp(Elev, 0, 200, 0.4);
            Off = SiteParamKit.Clamp(Off, 0, 2, 0.03);
            FrameW = SiteParamKit.Clamp(FrameW, 0, 0.5, 0.04);
            FrameColor = SiteRouteBand.NormHex(FrameColor) ?? "#c9ced3";
            Fit = Fits.Contains(Fit) ? Fit : Cover;
            Bg = SiteRouteBand.NormHex(Bg) ?? "#ffffff";
            if (string.IsNullOrWhiteSpace(Img))
            {
                Img = ImgName = null;
                ImgPx = ImgPy = null;
                Cam = null;   // ảnh biến mất → camera vô nghĩa
            }
            else { Img = Img!.Trim(); if (string.IsNullOrWhiteSpace(ImgName)) ImgName = null; }
            // A camera that survives with the image still gets dropped when its coordinates are
            // not finite or its position equals its target.
            if (Cam is not null && !Cam.IsValid) Cam = null;
            if (LampN is int n) LampN = Math.Clamp(n, 1, 40);
            LampSide = LampSide == "bottom" ? "bottom" : "top";
            Arm = SiteParamKit.Clamp(Arm, 0.2, 3, 0.9);
            Watt = SiteParamKit.Clamp(Watt, 10, 2000, 100, 0);
            LampColor = SiteRouteBand.NormHex(LampColor) ?? "#fff1dc";
            Power = SiteParamKit.Clamp(Power, 0.2, 2, 1, 2);
        }
    }
}
