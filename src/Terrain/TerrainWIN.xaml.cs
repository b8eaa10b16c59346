/*
 * Code-behind for the window's excavation (dig) tab, plus field declarations used by the shoring,
 * wall-type and general parts of the window. InitDig binds the dig grids and combo boxes to their
 * collections and hooks the static stage-row phase event. When the window closes, it unhooks that
 * event and clears any active dig preview. ReloadDig rebuilds the pit rows from the document and
 * the last build result under the _digFilling guard, then restores a selection and fills the
 * detail panel. GridDig_SelectionChanged ignores events raised during that rebuild and drops the
 * dig preview when the selection moves to another pit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen.Terrain
{
    /// <summary>
    /// Lập hố móng: bố trí hố đào, ranh bản mặt, ranh/lớp phủ, rồi sinh
    /// đất nền + hố + thêm đất — tất cả đi qua TerrainBridge.
    /// </summary>
    public partial class TerrainWIN : Window
    {
        private string _digFor;
        private List<TerrainDigLocal> _digLocalsNew;
        /// <summary>
        /// _digFilling is true only while ReloadDig repopulates _digPits, so selection events
        /// raised by clearing and adding rows are ignored. _digViewOn records whether a dig preview
        /// is currently shown through TerrainBridge.
        /// </summary>
        private bool _digFilling, _digViewOn, _digSelSync;
        private TerrainDigStageRow _digPhaseRow;
        private bool _digPhaseFill;
        private bool _digPhaseQueued;

        #region Thanh chống tạm

        const string FKp = "kp", FStrut = "strut", FWaler = "waler", FBrk = "brk";
        string _shKpType;
        bool _shKpFilling;

        private List<TerrainShorePile> _shorePiles;
        private string _shorePilesFor;
        private List<TerrainShoreObs> _shoreObs;
        private string _shoreObsFor;
        private TerrainShoreLock _shoreLockNew;
        private string _shoreLockFor;
        private bool _shoreAxDirty;
        private string _shoreAxFor;
        private string _shoreAxMode;
        private double _shoreAxAng;
        private bool _shoreMemDirty;
        private string _shoreMemFor;

        private bool? _shoreViewDesign;
        private string _shoreViewFor;
        private string _shoreDesignPit;
        private bool _shoreDesignTuck;
        private const string ShoreDesignHelp =
            "Trên mặt bằng: Dầm biên bấm 2 điểm dọc tường; Thanh chống,"
            + " Thanh giằng bấm 2 điểm, tự chia đoạn theo Đoạn tối đa"
            + " (mặc định 6 m, đổi ở thanh tuỳ chọn); Thanh chéo bấm gần đầu"
            + " thanh chống; Kingpost bấm vào cọc hiện hữu (tự đặt sát thanh"
            + " gần nhất, bỏ cọc biện pháp thừa); Pile dò lại cả hố sau khi"
            + " dời thanh. Mỗi nét vẽ bố trí thử ngay, chỉ ghi khi bấm"
            + " Hoàn thành (1 bước Ctrl+Z để về như trước). "
            + "Cửa sổ này ẩn trong lúc thiết kế, hiện lại khi Hoàn thành hoặc Huỷ.";

        #endregion

        const string FSheet = "sheet", FPw = "pw", FDw = "dw";   // 3 loại ván
        string _pitTypeFor;
        string _wallTypeFor;
        string _pitTypeB;
        string _wallFam;
        bool _typeFilling;
        bool _wallTuck;
        private TerrainWIN.TaskLink _wallTaskIn;
        private TerrainWIN.TaskLink _wallTaskOut;

        static TerrainWIN _open;
        static Rect? _lastBounds;
        private bool _tucked;
        private string _kind;
        private TerrainPointFile _file;
        private TerrainCadPoints _cadPts;
        private TerrainGroundSel _selGround;
        private List<double[]> _pendingPts;
        private List<int[]> _pendingFaces;
        private List<int[]> _pendingLines;
        private double[] _modelExt;
        private string _drawTag;
        private bool _awaitBuild;
        private bool _filling;
        private bool _closed;
        private string _edgesFor;
        private const string StructEditNote =
            "Hố theo kết cấu ngầm lấy hình theo cấu kiện: chọn lại cấu kiện"
            + " trong 3D rồi bấm Cập nhật từ chọn.";
        private TerrainWIN.TaskLink _pitTask;
        private TerrainWIN.TaskLink _fillTask;
        private TerrainWIN.TaskLink _areaTask;
        private static string _lastDefId;
        private bool _calcBusy;

        #region Tab "Đào đất"

        private void InitDig()
        {
            GridDig.ItemsSource = _digPits;
            GridDigStages.ItemsSource = _digStages;
            GridDigVol.ItemsSource = _digVols;
            CbbDigFrom.ItemsSource = _digGateOpts;
            CbbDigTo.ItemsSource = _digGateOpts;
            CbbDigStep.ItemsSource = _digSteps;
            GridDigTime.ItemsSource = _digStages;
            TerrainDigStageRow.RefreshPhaseOpts();
            // PhaseEdited is static, so the handler must be removed in Closed below; otherwise the
            // closed window would keep receiving edits and stay referenced by the event.
            TerrainDigStageRow.PhaseEdited += OnDigPhaseEdited;
            Closed += (s, e) =>
            {
                TerrainDigStageRow.PhaseEdited -= OnDigPhaseEdited;
                // Passing nulls and false clears the preview, so a closed window leaves no dig
                // view behind.
                if (_digViewOn)
                    TerrainBridge.DigViewAsync(null, null, null, false);
            };
            ShowDigStep(1);
        }

        private TerrainDigPitRow SelectedDig => GridDig.SelectedItem as TerrainDigPitRow;

        private void ReloadDig(TerrainDoc doc, string selectId)
        {
            // Selection to restore, in order: the explicit id, then the currently selected pit,
            // then the pit last filled (_digFor).
            string keep = selectId ?? SelectedDig?.Pit.Id ?? _digFor;
            TerrainBuildResult b = TerrainService.Instance.LastBuild;
            _digFilling = true;
            _digPits.Clear();
            // Only pits without a Host get rows; hosted pits are left out of this grid.
            foreach (TerrainPit p in doc.Pits.Where(q => q.Host == null))
            {
                TerrainDigPitRow row = new TerrainDigPitRow(p);
                // Results come from the last build. If there was no build, or it has no result for
                // this pit id, Apply receives null.
                row.Apply(b?.Pits.FirstOrDefault(q => q.Id == p.Id));
                _digPits.Add(row);
            }
            _digFilling = false;
            // Falls back to the first row if the kept id is gone. If there are no top-level pits,
            // r is null and FillDig receives null.
            TerrainDigPitRow r = _digPits.FirstOrDefault(x => x.Pit.Id == keep) ?? _digPits.FirstOrDefault();
            GridDig.SelectedItem = r;
            FillDig(r);
        }

        private void GridDig_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_digFilling) return;
            TerrainDigPitRow r = SelectedDig;
            // For example, moving from pit A (previewed) to pit B turns the preview off. A null
            // selection also counts as a change unless _digFor is null.
            if (r?.Pit.Id != _digFor && _digViewOn)
            {
                _digViewOn = false;
                TerrainBridge.DigViewAsync(null, null, null, false);
            }
            FillDig(r);
        }

        #endregion
    }
}
