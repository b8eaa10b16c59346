/*
 * Backs the parameter-panel fields for four kinds of parametric object: a person or group of
 * people, a camera, a lightning rod and an electrical cabinet. Every getter reads the matching
 * sub-parameter of PpTarget. When the target lacks that kind, the getter reads a fresh default
 * object instead, so the panel still has values to bind. Every setter goes through PpPe, PpCa,
 * PpRo or PpEl. These drop the write unless PpTarget carries that kind; otherwise they hand PpSet
 * a short field key and a mutator. Index properties translate between list positions in the UI and
 * the string ids stored in the parameters, through Idx and At.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Các ô của bảng tham số người, camera, kim thu sét, tủ điện (tên trong PpProps). Đọc từ PpTarget
    /// (vật đang chọn hoặc mẫu đặt mới), ghi qua PpSet (một bước Ctrl+Z khi sửa vật đã đặt).
    /// </summary>
    public sealed partial class SiteLayoutVM : BaseViewModel
    {
        /// <summary>Màu da chọn nhanh.</summary>
        private static readonly string[] Skins = { "#f1c7a5", "#d7a27c", "#a86f4c", "#6b4430" };

        /// <summary>
        /// A new default is built on every read when the target has no person, so anything written
        /// to this object is discarded; writes must go through PpPe instead.
        /// </summary>
        private SitePersonParam Pe => PpTarget.Person ?? new SitePersonParam();
        private SiteCameraParam Ca => PpTarget.Camera ?? new SiteCameraParam();
        private SiteRodParam Ro => PpTarget.Rod ?? new SiteRodParam();
        private SiteElecParam El => PpTarget.Elec ?? new SiteElecParam();
        /// <summary>
        /// The guard is what lets the lambda use p.Person with the null-forgiving operator. If the
        /// current target has no person, the edit is silently ignored and PpSet is never called.
        /// </summary>
        private void PpPe(string k, Action<SitePersonParam> f) { if (PpTarget.Person != null) PpSet(k, p => f(p.Person!)); }
        private void PpCa(string k, Action<SiteCameraParam> f) { if (PpTarget.Camera != null) PpSet(k, p => f(p.Camera!)); }
        private void PpRo(string k, Action<SiteRodParam> f) { if (PpTarget.Rod != null) PpSet(k, p => f(p.Rod!)); }
        private void PpEl(string k, Action<SiteElecParam> f) { if (PpTarget.Elec != null) PpSet(k, p => f(p.Elec!)); }

        // ---- người ----
        public List<string> PpRoles => RoleNames;
        /// <summary>Đổi vai trò là đổi bộ màu mũ, áo, áo phản quang theo vai trò.</summary>
        public int PpRoleIndex
        {
            // Position of the current role id in RoleIds, used as the selected combo index.
            get => Idx(RoleIds, Pe.Role);
            set
            {
                // The index is clamped with RoleIds.Length but used on SitePersonParam.Roles, so
                // the two lists are read as parallel. For example, -1 becomes 0 and an index past
                // the end becomes the last role.
                var r = SitePersonParam.Roles[Math.Clamp(value, 0, RoleIds.Length - 1)];
                // Reselecting the current role records nothing, so hand-edited colours survive. A
                // real change sets the role, hat, shirt and vest colours in one PpSet call under
                // one key.
                if (r.Id != Pe.Role) PpPe("role", p => { p.Role = r.Id; p.HatColor = r.Hat; p.Shirt = r.Shirt; p.VestColor = r.Vest; });
            }
        }
        /// <summary>
        /// Pose and head are stored as ids; At turns the panel index back into the id from the same
        /// list Idx searched.
        /// </summary>
        public int PpPoseIndex { get => Idx(SitePersonParam.Poses, Pe.Pose); set => PpPe("pose", p => p.Pose = At(SitePersonParam.Poses, value)); }
        public int PpHeadIndex { get => Idx(SitePersonParam.Heads, Pe.Head); set => PpPe("head", p => p.Head = At(SitePersonParam.Heads, value)); }
        /// <summary>
        /// Any head value other than "none" counts as wearing a hat.
        /// </summary>
        public bool PpHasHat => Pe.Head != "none";
        public double PpH { get => Pe.H; set => PpPe("h", p => p.H = value); }
        public string PpHatColor { get => Pe.HatColor; set => PpPe("hat", p => p.HatColor = value); }
        public string PpShirt { get => Pe.Shirt; set => PpPe("shirt", p => p.Shirt = value); }
        /// <summary>
        /// Only "short" reads as index 1; every other stored value shows as 0. Writing any index
        /// other than 1 stores "long".
        /// </summary>
        public int PpSleeveIndex { get => Pe.Sleeve == "short" ? 1 : 0; set => PpPe("sleeve", p => p.Sleeve = value == 1 ? "short" : "long"); }
        public string PpPants { get => Pe.Pants; set => PpPe("pants", p => p.Pants = value); }
        public bool PpVest { get => Pe.Vest; set => PpPe("vest", p => p.Vest = value); }
        public string PpVestColor { get => Pe.VestColor; set => PpPe("vestc", p => p.VestColor = value); }
        public string PpStripeColor { get => Pe.StripeColor; set => PpPe("stripe", p => p.StripeColor = value); }
        public string PpBoots { get => Pe.Boots; set => PpPe("boots", p => p.Boots = value); }
        /// <summary>
        /// Skin tone is limited to the four quick-pick colours in Skins, matched by exact string.
        /// </summary>
        public int PpSkinIndex { get => Idx(Skins, Pe.Skin); set => PpPe("skin", p => p.Skin = At(Skins, value)); }
        public int PpRows { get => Pe.Rows; set => PpPe("rows", p => p.Rows = value); }
        public int PpCols { get => Pe.Cols; set => PpPe("cols", p => p.Cols = value); }
        public double PpGap { get => Pe.Gap; set => PpPe("gap", p => p.Gap = value); }
        public bool PpVary { get => Pe.Vary; set => PpPe("vary", p => p.Vary = value); }
        /// <summary>
        /// A single person (Count 0 or 1) is not a group.
        /// </summary>
        public bool PpIsGroup => Pe.Count > 1;
        /// <summary>
        /// For example, Count 6 with Rows 2 and Cols 3 gives "Tốp 6 người (2 hàng x 3 người)".
        /// Count 1 or less gives "1 người".
        /// </summary>
        public string PpCountText => Pe.Count <= 1 ? "1 người" : $"Tốp {Pe.Count} người ({Pe.Rows} hàng x {Pe.Cols} người)";

        // ---- tuyến đi ----
        public bool PpHasWalk => Pe.WalkPath != null;
        /// <summary>
        /// A walk path can be drawn only when there is a placed row (PpRow) and the target is a
        /// person.
        /// </summary>
        public bool PpCanWalk => PpRow != null && PpIsPerson;
        /// <summary>
        /// Without a WalkPath, the getters fall back to off, 1.2 and index 0. The mutators then
        /// change nothing, though PpSet is still called.
        /// </summary>
        public bool PpWalkOn { get => Pe.WalkPath?.On ?? false; set => PpPe("walkOn", p => { if (p.WalkPath != null) p.WalkPath.On = value; }); }
        public double PpWalkSpeed { get => Pe.WalkPath?.Speed ?? 1.2; set => PpPe("walkSpeed", p => { if (p.WalkPath != null) p.WalkPath.Speed = value; }); }
        /// <summary>0 = tới cuối về đầu, 1 = tới cuối quay lại.</summary>
        public int PpWalkBackIndex { get => Pe.WalkPath?.Back == true ? 1 : 0; set => PpPe("walkBack", p => { if (p.WalkPath != null) p.WalkPath.Back = value == 1; }); }
        /// <summary>
        /// The button caption switches to the redraw wording once a path exists.
        /// </summary>
        public string PpWalkDrawText => PpHasWalk ? "Vẽ lại tuyến đi" : "Vẽ tuyến đi";

        // ---- camera ----
        public int PpCamTypeIndex { get => Idx(SiteCameraParam.Types, Ca.Type); set => PpCa("type", p => p.Type = At(SiteCameraParam.Types, value)); }
        /// <summary>
        /// Only "wall" maps to index 1; writing index 1 stores "wall" and anything else stores
        /// "pole".
        /// </summary>
        public int PpCamMountIndex { get => Ca.Mount == "wall" ? 1 : 0; set => PpCa("mount", p => p.Mount = value == 1 ? "wall" : "pole"); }
        public double PpCamH { get => Ca.H; set => PpCa("h", p => p.H = value); }
        public double PpCamTilt { get => Ca.Tilt; set => PpCa("tilt", p => p.Tilt = value); }
        public double PpCamFov { get => Ca.Fov; set => PpCa("fov", p => p.Fov = value); }
        public double PpCamRange { get => Ca.Range; set => PpCa("range", p => p.Range = value); }
        public double PpCamMp { get => Ca.Mp; set => PpCa("mp", p => p.Mp = value); }
        public bool PpCamIr { get => Ca.Ir; set => PpCa("ir", p => p.Ir = value); }
        /// <summary>
        /// A null model from the text box is stored as an empty string.
        /// </summary>
        public string PpCamModel { get => Ca.Model; set => PpCa("model", p => p.Model = value ?? ""); }
        public string PpCamColor { get => Ca.Color; set => PpCa("color", p => p.Color = value); }
        public string PpCamPoleColor { get => Ca.PoleColor; set => PpCa("pole", p => p.PoleColor = value); }
        public bool PpCamShow3d { get => Ca.Show3d; set => PpCa("show3d", p => p.Show3d = value); }
        public bool PpCamNotPtz => !Ca.IsPtz;
        /// <summary>Ống kính chọn nhanh: góc nhìn ngang gần nhất trong LensFov.</summary>
        public int PpCamLensIndex
        {
            // Picks the LensFov entry with the smallest distance to the current Fov and returns
            // its index. OrderBy is stable, so on a tie the earlier entry wins. With entries 90
            // and 60 and Fov 70, the distances are 20 and 10, so 60 is chosen. LensFov must be
            // non-empty, because First throws on an empty sequence.
            get => Array.IndexOf(LensFov, LensFov.OrderBy(f => Math.Abs(f - Ca.Fov)).First());
            // A quick-pick lens writes under the same "fov" key as PpCamFov, with the index
            // clamped into LensFov.
            set => PpCa("fov", p => p.Fov = LensFov[Math.Clamp(value, 0, LensFov.Length - 1)]);
        }

        // ---- kim thu sét ----
        public int PpRodTypeIndex { get => Ro.IsEse ? 0 : 1; set => PpRo("type", p => p.Type = value == 1 ? "franklin" : "ese"); }
        public bool PpRodIsEse => Ro.IsEse;
        public double PpRodH { get => Ro.H; set => PpRo("h", p => p.H = value); }
        public double PpRodDt { get => Ro.Dt; set => PpRo("dt", p => p.Dt = value); }
        /// <summary>
        /// Level is 1-based while the panel index is 0-based: index 2 stores level 3, and level 1
        /// reads as index 0.
        /// </summary>
        public int PpRodLevelIndex { get => Ro.Level - 1; set => PpRo("level", p => p.Level = value + 1); }
        public double PpRodHref { get => Ro.Href; set => PpRo("href", p => p.Href = value); }
        public bool PpRodGuy { get => Ro.Guy; set => PpRo("guy", p => p.Guy = value); }
        public string PpRodModel { get => Ro.Model; set => PpRo("model", p => p.Model = value ?? ""); }
        public string PpRodMastColor { get => Ro.MastColor; set => PpRo("mast", p => p.MastColor = value); }
        /// <summary>
        /// A positive Rp is shown with one decimal using the Vn culture, followed by the level
        /// name. Zero or negative Rp shows the message that the rod tip is less than 2 m above the
        /// protected surface.
        /// </summary>
        public string PpRodRpText => Ro.Rp > 0
            ? $"Bán kính bảo vệ Rp = {Ro.Rp.ToString("N1", Vn)} m (cấp {SiteRodParam.LevelName(Ro.Level)})"
            : "Đỉnh kim cao hơn mặt cần bảo vệ chưa tới 2 m: chưa tính được bán kính bảo vệ.";

        // ---- tủ điện ----
        /// <summary>Đổi kiểu tủ lấy kích thước, công suất mặc định của kiểu đó.</summary>
        public int PpElTypeIndex { get => Idx(SiteElecParam.Types, El.Type); set => PpEl("type", p => p.ApplyType(At(SiteElecParam.Types, value))); }
        /// <summary>
        /// Mount is stored as an id from SiteElecParam.Mounts.
        /// </summary>
        public int PpElMountIndex { get => Idx(SiteElecParam.Mounts, El.Mount); set => PpEl("mount", p => p.Mount = At(SiteElecParam.Mounts, value)); }
        public double PpElW { get => El.W; set => PpEl("w", p => p.W = value); }
        public double PpElH { get => El.H; set => PpEl("h", p => p.H = value); }
        public double PpElD { get => El.D; set => PpEl("d", p => p.D = value); }
        public double PpElElev { get => El.Elev; set => PpEl("elev", p => p.Elev = value); }
        public double PpElTop { get => El.Top; set => PpEl("top", p => p.Top = value); }
        public double PpElKw { get => El.Kw; set => PpEl("kw", p => p.Kw = value); }
        /// <summary>
        /// A null model is stored as an empty string.
        /// </summary>
        public string PpElModel { get => El.Model; set => PpEl("model", p => p.Model = value ?? ""); }
        public string PpElColor { get => El.Color; set => PpEl("color", p => p.Color = value); }
        public bool PpElDrop { get => El.Drop; set => PpEl("drop", p => p.Drop = value); }
        /// <summary>
        /// True for every mount except "floor".
        /// </summary>
        public bool PpElNotFloor => El.Mount != "floor";
        /// <summary>
        /// Only a placed row whose item has a Route id gets the note. The route's name comes from
        /// FindRoute, and the raw id is shown when the route is not found. With no row or no route
        /// the text is empty.
        /// </summary>
        public string PpElRouteText => PpRow?.It.Route is { } rid
            ? "Tủ rải theo tuyến \"" + (FindRoute(rid)?.Name ?? rid) + "\": rải lại tuyến sẽ đặt lại tủ." : "";
    }
}
