/*
 * Backs the site-layout editor's panels for wall decor pictures with lamps, text boards,
 * line-of-items tools, plan statistics and the plan sheet's title block. Decor and board setters
 * send each change through AdD or AdB with a short key and a setter lambda. Line-tool settings
 * live in _ls and notify through SetLine, which also fires PlantOptionsChanged. RefreshPlanStats
 * rebuilds PlanStats from the document's items and routes. Sheet fields are read from _doc.Sheet,
 * falling back to _sheetDefault, and written through EditSheet, which creates _doc.Sheet on first
 * edit; SheetOptions packs them with today's date for the plan export.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D
{
    public sealed partial class SiteLayoutVM : BaseViewModel
    {
        // ============================================================
        //  Ảnh trang trí / đèn trên rào
        // ============================================================

        public string AdDecorLampNText
        {
            get
            {
                // When lights are off the hint is empty, so no lamp line shows.
                if (!D.Lights) return "";
                // A manual lamp count gives the total as LampNEff times Watt with no decimals; for
                // example 8 lamps at 50 W gives 400 W. Without one, the automatic count LampAuto
                // is used the same way.
                if (D.LampN.HasValue)
                    return "đặt tay, tổng " + (D.LampNEff * D.Watt).ToString("N0", Vn) + " W (gõ 0 để về tự động)";
                return $"tự động {D.LampAuto} đèn theo bề ngang, tổng {(D.LampAuto * D.Watt).ToString("N0", Vn)} W";
            }
        }

        public int AdDecorLampSideIndex
        {
            get => Idx(Sides, D.LampSide);
            set
            {
                // The chosen index is turned into a side value, and the edit is skipped when it
                // already matches, so reselecting the same side records nothing.
                string m = At(Sides, value);
                if (m == D.LampSide) return;
                AdD("dside", p => p.LampSide = m);
            }
        }

        public double AdDecorArm
        {
            get => D.Arm;
            set
            {
                // Each decor setter returns early on an unchanged value and otherwise hands AdD
                // its own key with a lambda that sets one field.
                if (Same(value, D.Arm)) return;
                AdD("darm", p => p.Arm = value);
            }
        }

        public double AdDecorWatt
        {
            get => D.Watt;
            set
            {
                if (Same(value, D.Watt)) return;
                AdD("dwatt", p => p.Watt = value);
            }
        }

        public string AdDecorLampColor
        {
            get => D.LampColor;
            set
            {
                if (value == D.LampColor) return;
                AdD("dlc", p => p.LampColor = value);
            }
        }

        public double AdDecorPower
        {
            get => D.Power;
            set
            {
                if (Same(value, D.Power)) return;
                AdD("dpow", p => p.Power = value);
            }
        }

        /// <summary>
        /// The label switches to the redraw wording only while a row is selected and it is a decor
        /// item.
        /// </summary>
        public string AdDecorDrawText =>
            AdRow != null && AdIsDecor ? "Vẽ lại khung" : "Vẽ khung trên rào";

        public string AdDecorDrawTip =>
            AdRow != null && AdIsDecor
                ? "Vẽ lại khung của ảnh đang chọn: bấm 2 góc chéo trên mặt rào (tường) trong vùng 3D. Esc huỷ."
                : "Bấm 2 góc chéo của khung ảnh ngay trên mặt rào (tường, mặt đứng bất kỳ) trong vùng 3D: ảnh tự vừa khung, quay ra phía mình đang nhìn. Esc huỷ.";

        /// <summary>
        /// Khung vẽ trên mặt rào: nếu <paramref name="id"/> là ảnh trang trí có sẵn thì
        /// cập nhật khung của nó, ngược lại đặt một ảnh mới theo bản nháp hiện tại.
        /// </summary>
        public SiteItemRow AdDecorFromRect(string id, double[] pos, double yaw, double w, double h, double elev)
        {
            // Rejects a point with fewer than three coordinates or a non-finite width or height
            // before anything is touched.
            if (pos.Length < 3 || !double.IsFinite(w) || !double.IsFinite(h)) return null;

            if (id != null)
            {
                // An id that is unknown or belongs to a non-decor item falls through to placing a
                // new decor picture.
                SiteItemRow row = FindRow(id);
                if (row?.It.Param?.Decor != null)
                {
                    // The library id is kept so a change made by Normalize can be detected after
                    // the edit.
                    string oldLib = row.It.Lib;
                    // BreakUndoGroup is called before and after the single Edit, keyed by row id,
                    // so this redraw is kept apart from the edits around it.
                    BreakUndoGroup();
                    Edit("wallrect:" + row.Id, () =>
                    {
                        SiteDecorParam dp = row.It.Param.Decor;
                        dp.W = w;
                        dp.H = h;
                        // Elevation is floored at 0, so a rectangle drawn below ground rests at
                        // ground level.
                        dp.Elev = Math.Max(0d, elev);
                        // Only the first three coordinates are copied into a new array, so the row
                        // never shares the caller's array.
                        row.It.Pos = new[] { pos[0], pos[1], pos[2] };
                        row.It.Yaw = SiteItem.WrapYaw(yaw);
                        row.It.Normalize();
                    });
                    BreakUndoGroup();
                    // The library row is refreshed only when normalising the new size moved the
                    // item to another library entry.
                    if (row.It.Lib != oldLib) row.RefreshLib();
                    row.RaiseAll();
                    RaiseAd();
                    OnPropertyChanged(nameof(TechText));
                    return row;
                }
            }

            // The draft is cloned, so drawing several frames never changes the stored "decor"
            // draft itself.
            SiteParamDoc param = _adDraft["decor"].Clone();
            param.Decor ??= new SiteDecorParam();
            param.Decor.W = w;
            param.Decor.H = h;
            param.Decor.Elev = Math.Max(0d, elev);
            param.Normalize();
            // The library id is taken after Normalize, so it reflects the final width, height and
            // elevation.
            string libId = SiteParamKit.LibIdOf(param);
            SiteItemRow placed = AddPlaced(libId, pos, yaw, null, SiteParamKit.DefaultName(param), null);
            RaiseAd();
            return placed;
        }

        // ============================================================
        //  Biển / bảng chữ
        // ============================================================

        private SiteBoardParam B => AdTarget.Board ?? new SiteBoardParam();

        public double AdBoardW
        {
            get => B.W;
            set
            {
                // Every board setter follows one pattern: compare with the current board value,
                // then pass AdB a key and a lambda.
                if (Same(value, B.W)) return;
                AdB("bw", p => p.W = value);
            }
        }

        public double AdBoardH
        {
            get => B.H;
            set
            {
                if (Same(value, B.H)) return;
                AdB("bh", p => p.H = value);
            }
        }

        public int AdMountIndex
        {
            get => Idx(Mounts, B.Mount);
            set
            {
                string m = At(Mounts, value);
                if (m == B.Mount) return;
                AdB("mount", p => p.Mount = m);
            }
        }

        public double AdElev
        {
            get => B.Elev;
            set
            {
                if (Same(value, B.Elev)) return;
                AdB("elev", p => p.Elev = value);
            }
        }

        public string AdBoardText
        {
            get => B.Text;
            set
            {
                if (value == B.Text) return;
                // A null text is stored as an empty string.
                AdB("btext", p => p.Text = value ?? "");
            }
        }

        public int AdBoardModeIndex
        {
            get => Idx(BoardModes, B.Mode);
            set
            {
                string m = At(BoardModes, value);
                if (m == B.Mode) return;
                AdB("bmode", p => p.Mode = m);
            }
        }

        public string AdBoardColor
        {
            get => B.Color;
            set
            {
                if (value == B.Color) return;
                AdB("bcolor", p => p.Color = value);
            }
        }

        public string AdBoardBg
        {
            get => B.Bg;
            set
            {
                if (value == B.Bg) return;
                AdB("bbg", p => p.Bg = value);
            }
        }

        public double AdBoardSpeed
        {
            get => B.Speed;
            set
            {
                if (Same(value, B.Speed)) return;
                AdB("bspeed", p => p.Speed = value);
            }
        }

        public string AdBoardFont
        {
            get => B.Font;
            set
            {
                // Blank font names are ignored, so the font can be changed but never cleared from
                // here.
                if (string.IsNullOrWhiteSpace(value) || value == B.Font) return;
                AdB("bfont", p => p.Font = value);
            }
        }

        public double AdBoardPower
        {
            get => B.Power;
            set
            {
                if (Same(value, B.Power)) return;
                AdB("bpower", p => p.Power = value);
            }
        }

        // ============================================================
        //  Dãy theo tuyến (hàng rào, container...)
        // ============================================================

        public SiteLibRow LineLib => PlantSpecies.FirstOrDefault();

        /// <summary>
        /// The line tool works from the first entry of PlantSpecies only; any other selected
        /// entries are ignored.
        /// </summary>
        public bool HasLineLib => LineLib != null;

        public string LineLibText
        {
            get
            {
                SiteLibRow lib = LineLib;
                if (lib == null)
                    return "Chưa chọn: bấm 1 mục ở cột Thư viện (vd Hàng rào tôn, Rào chắn cảnh báo, Container văn phòng).";
                // The size shown is the module length and thickness from LineModule, which also
                // depends on the chosen axis.
                var module = LineModule(lib.Item.Rig);
                if (module.HasValue)
                    return $"{lib.Name}: mỗi mục dài {F(module.Value.Item1)} m, dày {F(module.Value.Item2)} m";
                return lib.Name + " (chưa có kích thước trong thư viện)";
            }
        }

        internal void RaiseLineLib()
        {
            OnPropertyChanged(nameof(LineLib));
            OnPropertyChanged(nameof(HasLineLib));
            OnPropertyChanged(nameof(LineLibText));
        }

        /// <summary>
        /// Kích thước một mục theo hướng dãy: (dài, dày, dọc trục Z) lấy từ bbox của rig.
        /// </summary>
        public (double, double, bool)? LineModule(RigDocument rig)
        {
            RigBox box = rig?.Bbox;
            double[] min = box?.Min;
            double[] max = box?.Max;
            // Without a rig bounding box holding at least three coordinates per corner there is no
            // size, and callers show the no-size text.
            if (min == null || min.Length < 3 || max == null || max.Length < 3) return null;

            double dx = max[0] - min[0];
            double dz = max[2] - min[2];
            // A box at most 0.01 across in both X and Z, or with non-numeric spans, is treated as
            // having no usable length.
            if (!(dx > 0.01) && !(dz > 0.01)) return null;

            bool alongZ = _ls.Axis == 2 || (_ls.Axis == 0 && dz > dx * 1.15);
            return (Math.Max(0.05, alongZ ? dz : dx), Math.Max(0.01, alongZ ? dx : dz), alongZ);
        }

        private void SetLine(Action change, string prop)
        {
            // The change is applied before notifying, so listeners read the new value; LineLibText
            // is raised too because axis changes alter the module size it shows.
            change();
            OnPropertyChanged(prop);
            OnPropertyChanged(nameof(LineLibText));
            PlantOptionsChanged?.Invoke();
        }

        public double LineGap
        {
            get => _ls.Gap;
            set
            {
                // The value is rounded to two decimals, then clamped to 0 to 100, with non-finite
                // input becoming 0; for example 1.234 becomes 1.23 and 150 becomes 100.
                double v = double.IsFinite(value) ? Math.Clamp(Math.Round(value, 2), 0d, 100d) : 0d;
                if (v == _ls.Gap) return;
                SetLine(() => _ls.Gap = v, nameof(LineGap));
            }
        }

        public double LineOffset
        {
            get => _ls.Offset;
            set
            {
                // Offset uses the same rounding as the gap but may be negative, within -100 to
                // 100.
                double v = double.IsFinite(value) ? Math.Clamp(Math.Round(value, 2), -100d, 100d) : 0d;
                if (v == _ls.Offset) return;
                SetLine(() => _ls.Offset = v, nameof(LineOffset));
            }
        }

        public int LineTurn
        {
            get => _ls.Turn;
            set
            {
                // Turn is a quarter-turn count from 0 to 3, sent to the tool as degrees by
                // LineOptions.
                int v = Math.Clamp(value, 0, 3);
                if (v == _ls.Turn) return;
                SetLine(() => _ls.Turn = v, nameof(LineTurn));
            }
        }

        public int LineAxis
        {
            get => _ls.Axis;
            set
            {
                // Axis 0 picks the axis from the box shape, 1 forces X and 2 forces Z, as read by
                // LineModule and LineOptions.
                int v = Math.Clamp(value, 0, 2);
                if (v == _ls.Axis) return;
                SetLine(() => _ls.Axis = v, nameof(LineAxis));
            }
        }

        public Dictionary<string, object> LineOptions(bool withKind = false)
        {
            // With turn 3 the options carry 270 degrees; avoid and spacing are fixed at false and
            // 1 for the line tool, and libs is empty when nothing is chosen.
            var options = new Dictionary<string, object>
            {
                ["libs"] = LineLib != null ? new[] { LineLib.Id } : Array.Empty<string>(),
                ["gap"] = _ls.Gap,
                ["offset"] = _ls.Offset,
                ["turn"] = _ls.Turn * 90,
                ["axis"] = _ls.Axis == 1 ? "x" : _ls.Axis == 2 ? "z" : "auto",
                ["avoid"] = false,
                ["spacing"] = 1d,
            };
            // The kind entry is added only when the caller asks for it.
            if (withKind) options["kind"] = "line";
            return options;
        }

        public bool LineActive => PlantKind == "line";

        /// <summary>
        /// Applying needs both the line kind to be active and the general plant apply condition.
        /// </summary>
        public bool CanLineApply => PlantKind == "line" && CanPlantApply;

        public string LineStatus
        {
            get => _lineStatus;
            set
            {
                // Null is stored as an empty string, so bindings never see null.
                value ??= "";
                if (_lineStatus == value) return;
                _lineStatus = value;
                OnPropertyChanged(nameof(LineStatus));
            }
        }

        private string LineGroupBase()
        {
            // A library whose category starts with the fence word, compared ignoring case, is
            // grouped as a fence route; anything else, including no library, becomes the prefix
            // plus its lower-cased name, which is just the prefix when no library is chosen.
            if (!(LineLib?.Item.Category ?? "").StartsWith("Hàng rào", StringComparison.CurrentCultureIgnoreCase))
                return "Dãy " + (LineLib?.Name ?? "").Trim().ToLower(Vn);
            return "Tuyến rào";
        }

        // ============================================================
        //  Thống kê mặt bằng
        // ============================================================

        public string PlanStatsText
        {
            get => _planStatsText;
            private set
            {
                if (_planStatsText == value) return;
                _planStatsText = value;
                OnPropertyChanged(nameof(PlanStatsText));
            }
        }

        public void RefreshPlanStats()
        {
            // The list is rebuilt from scratch on every call, so stale rows never survive.
            PlanStats.Clear();
            var rows = new List<SitePlanStatRow>();
            // Items flagged NoCount are counted apart here and reported in the closing sentence
            // rather than in the table.
            int skipped = _doc.Items.Count(i => i.NoCount);

            // Items with a blank library id are dropped from the table but still counted in the
            // item total of the summary.
            foreach (var grp in _doc.Items
                         .Where(i => !string.IsNullOrWhiteSpace(i.Lib) && !i.NoCount)
                         .GroupBy(i => i.Lib))
            {
                RigDocument rig = RigOf(grp.Key);
                string category = rig != null ? AnimLibraryService.CategoryOf(rig) : "";
                // Only fence-category libraries get a module length, so other rows report a length
                // of 0.
                double? module = category.StartsWith("Hàng rào", StringComparison.CurrentCultureIgnoreCase)
                    ? LineModuleAuto(rig)
                    : null;
                int count = grp.Count();
                // Runs counts distinct non-null group values, so items placed one by one add no
                // runs.
                int runs = grp.Where(i => i.Group != null).Select(i => i.Group).Distinct().Count();
                rows.Add(new SitePlanStatRow
                {
                    Name = string.IsNullOrWhiteSpace(rig?.Name) ? grp.Key : rig.Name.Trim(),
                    Category = category,
                    Count = count,
                    Length = module.HasValue ? Math.Round(count * module.Value, 1) : 0d,
                    Runs = runs,
                    Hidden = grp.Count(i => i.Hidden),
                });
            }

            int no = 0;
            foreach (var stat in rows
                         .OrderBy(r => AnimLibraryService.GroupOrder(AnimLibraryService.SplitCategory(r.Category).Item1))
                         .ThenBy(r => r.Category, StringComparer.CurrentCultureIgnoreCase)
                         .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                stat.No = ++no;
                PlanStats.Add(stat);
            }

            double routeFence = 0d;
            // A null route list is treated as empty; routes sharing a label form one row, numbered
            // after the item rows.
            foreach (var grp in (_doc.Routes ?? new List<SiteRoute>())
                         .GroupBy(r => r.Label)
                         .OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                // Each route's quantities are computed with the full route list passed in, then
                // summed per label.
                List<SiteRouteQty> qty = grp.Select(r => SiteRouteQty.Of(r, _doc.Routes)).ToList();
                // The first route of a group decides the category and post word for the whole
                // label.
                var kind = grp.First().Kind;
                var row = new SitePlanStatRow
                {
                    No = ++no,
                    Name = grp.Key,
                    Category = kind.IsPower ? "Cấp điện theo tuyến"
                             : kind.IsUtil ? "Cấp thoát nước theo tuyến"
                             : "Hàng rào theo tuyến",
                    IsRoute = true,
                    PostWord = kind.PostWord,
                    Count = qty.Sum(q => q.Posts),
                    Length = Math.Round(qty.Sum(q => q.Fence), 1),
                    Runs = grp.Count(),
                    Gates = qty.Sum(q => q.Gates),
                    Gaps = qty.Sum(q => q.Gaps),
                    Hidden = grp.Count(r => r.Hidden),
                };
                // Lengths of every non-utility group, power routes included, are added to the
                // fence total.
                if (!kind.IsUtil) routeFence += row.Length;
                PlanStats.Add(row);
            }

            // Item rows outside fence categories add nothing here because their length is 0.
            double fence = rows.Sum(r => r.Length) + routeFence;
            int routes = _doc.Routes?.Count ?? 0;
            // The empty message appears only when there are no counted item rows and no routes;
            // the item total subtracts only NoCount items.
            PlanStatsText = rows.Count == 0 && routes == 0
                ? "Mặt bằng chưa có mục nào."
                : $"{_doc.Items.Count - skipped} mục, {rows.Count} loại"
                  + (routes > 0 ? $", {routes} tuyến rào" : "")
                  + (fence > 0d ? ", hàng rào khoảng " + F(fence) + " m" : "")
                  + "."
                  + (skipped > 0 ? $" Không thống kê {skipped} xe hiện hữu, máy minh hoạ." : "");
        }

        /// <summary>
        /// Unlike LineModule, this ignores the line tool's axis setting and always picks the longer
        /// span by the same 1.15 rule, so statistics do not change with the tool's axis; for
        /// example spans of 2.5 in X and 0.05 in Z give 2.5.
        /// </summary>
        private static double? LineModuleAuto(RigDocument rig)
        {
            RigBox box = rig?.Bbox;
            double[] min = box?.Min;
            double[] max = box?.Max;
            if (min == null || min.Length < 3 || max == null || max.Length < 3) return null;

            double dx = max[0] - min[0];
            double dz = max[2] - min[2];
            double length = dz > dx * 1.15 ? dz : dx;
            if (!(length > 0.01)) return null;
            return length;
        }

        // ============================================================
        //  Bản vẽ mặt bằng (khung tên, khổ giấy)
        // ============================================================

        private SitePlanInfo SheetInfo => _doc.Sheet ?? _sheetDefault;

        private void EditSheet(string prop, Action<SitePlanInfo> change)
        {
            // Changes made while Loading are ignored, so loading a document never records sheet
            // edits.
            if (Loading) return;
            Edit("sheet:" + prop, () =>
            {
                // The sheet is created on first edit, and Normalize runs after each change inside
                // the same Edit, keyed by property name.
                change(_doc.Sheet ??= new SitePlanInfo());
                _doc.Sheet.Normalize();
            });
            OnPropertyChanged(prop);
        }

        internal void RaiseSheetInfo()
        {
            // SheetTitle is left out because it lives in _ss, not in the document's sheet.
            foreach (string prop in new[]
                     {
                         nameof(SheetProject), nameof(SheetCompany), nameof(SheetDrawnBy), nameof(SheetCheckedBy),
                         nameof(SheetPaper), nameof(SheetDpi), nameof(SheetRings), nameof(SheetNotes), nameof(SheetPaperName),
                     })
                OnPropertyChanged(prop);
            RaiseTitleBlock();
        }

        public string SheetTitle
        {
            // The title is kept in _ss and written directly, not through EditSheet, so it is not
            // stored in _doc.Sheet.
            get => _ss.Title;
            set
            {
                value = (value ?? "").Trim();
                if (_ss.Title == value) return;
                _ss.Title = value;
                OnPropertyChanged(nameof(SheetTitle));
            }
        }

        private static string ProjectFileName()
        {
            try
            {
                // Any failure reading the project path is swallowed and yields an empty name.
                string path = ProjectContext.Current?.SourceInbPath;
                if (!string.IsNullOrWhiteSpace(path))
                    return Path.GetFileNameWithoutExtension(path);
            }
            catch
            {
            }
            return "";
        }

        public string SheetProject
        {
            // An unset project name falls back to the project file name.
            get => !string.IsNullOrWhiteSpace(SheetInfo.Project) ? SheetInfo.Project : ProjectFileName();
            set
            {
                value = (value ?? "").Trim();
                // Confirming the shown file-name default while nothing is stored is treated as no
                // change, so the fallback is not written into the sheet.
                if (value == (SheetInfo.Project ?? "") || (SheetInfo.Project == null && value == ProjectFileName())) return;
                EditSheet(nameof(SheetProject), s => s.Project = value);
            }
        }

        public string SheetCompany
        {
            get => SheetInfo.Company ?? "";
            set
            {
                value = (value ?? "").Trim();
                if (value == (SheetInfo.Company ?? "")) return;
                EditSheet(nameof(SheetCompany), s => s.Company = value);
            }
        }

        public string SheetDrawnBy
        {
            get => SheetInfo.DrawnBy ?? "";
            set
            {
                value = (value ?? "").Trim();
                if (value == (SheetInfo.DrawnBy ?? "")) return;
                EditSheet(nameof(SheetDrawnBy), s => s.DrawnBy = value);
            }
        }

        public string SheetCheckedBy
        {
            get => SheetInfo.CheckedBy ?? "";
            set
            {
                value = (value ?? "").Trim();
                if (value == (SheetInfo.CheckedBy ?? "")) return;
                EditSheet(nameof(SheetCheckedBy), s => s.CheckedBy = value);
            }
        }

        public int SheetPaper
        {
            get => SheetInfo.Paper;
            set
            {
                // Paper is an index from 0 to 2; its display name is derived, so SheetPaperName is
                // raised as well.
                int v = Math.Clamp(value, 0, 2);
                if (SheetInfo.Paper == v) return;
                EditSheet(nameof(SheetPaper), s => s.Paper = v);
                OnPropertyChanged(nameof(SheetPaperName));
            }
        }

        public int SheetDpi
        {
            get => SheetInfo.Dpi;
            set
            {
                // Dpi is an index from 0 to 2, turned into 100, 150 or 200 by BaseSheetOptions.
                int v = Math.Clamp(value, 0, 2);
                if (SheetInfo.Dpi == v) return;
                EditSheet(nameof(SheetDpi), s => s.Dpi = v);
            }
        }

        public bool SheetRings
        {
            get => SheetInfo.Rings;
            set
            {
                if (SheetInfo.Rings == value) return;
                EditSheet(nameof(SheetRings), s => s.Rings = value);
            }
        }

        public bool SheetNotes
        {
            get => SheetInfo.Notes;
            set
            {
                if (SheetInfo.Notes == value) return;
                EditSheet(nameof(SheetNotes), s => s.Notes = value);
            }
        }

        public string SheetPaperName
        {
            get
            {
                // A title block on the sheet overrides the paper index; an empty paper name there
                // shows the custom-size wording.
                SiteTitleBlock tb = SheetInfo.Tb;
                if (tb != null)
                    return tb.PaperName.Length > 0 ? tb.PaperName : "khổ riêng";
                // Index 1 is A2 and 2 is A1; 0 and any out-of-range value show A3.
                return SheetInfo.Paper switch
                {
                    1 => "A2",
                    2 => "A1",
                    _ => "A3",
                };
            }
        }

        public bool SheetBusy
        {
            get => _sheetBusy;
            set
            {
                if (_sheetBusy == value) return;
                _sheetBusy = value;
                OnPropertyChanged(nameof(SheetBusy));
                // CanSheet is derived from the busy flag, so both are raised together.
                OnPropertyChanged(nameof(CanSheet));
            }
        }

        public bool CanSheet => !_sheetBusy;

        public string SheetStatus
        {
            get => _sheetStatus;
            set
            {
                value ??= "";
                if (_sheetStatus == value) return;
                _sheetStatus = value;
                OnPropertyChanged(nameof(SheetStatus));
            }
        }

        public Dictionary<string, object> SheetOptions(DateTime? day = null)
        {
            Dictionary<string, object> options = BaseSheetOptions();
            // An empty title falls back to the default plan title.
            options["title"] = string.IsNullOrWhiteSpace(_ss.Title) ? "TỔNG MẶT BẰNG THI CÔNG" : _ss.Title;
            // The extra day text is empty unless a day is given, and is formatted as
            // day/month/year in the invariant culture.
            options["dayText"] = day.HasValue ? day.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "";
            // The title block receives the title, today's date from BaseSheetOptions, the optional
            // day text and a fixed "1/1" value.
            AddTitleBlock(options, new SiteTbCtx((string)options["title"], "", "", (string)options["dateText"], (string)options["dayText"], "1/1"));
            return options;
        }

        private Dictionary<string, object> BaseSheetOptions()
        {
            SitePlanInfo info = SheetInfo;
            return new Dictionary<string, object>
            {
                ["paper"] = SheetPaperName,
                ["dpi"] = info.Dpi switch
                {
                    0 => 100,
                    2 => 200,
                    _ => 150,
                },
                ["project"] = SheetProject,
                ["company"] = info.Company ?? "",
                ["drawnBy"] = info.DrawnBy ?? "",
                ["checkedBy"] = info.CheckedBy ?? "",
                ["dateText"] = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                ["rings"] = info.Rings,
                ["notes"] = info.Notes,
            };
        }
    }
}
