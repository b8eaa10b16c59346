/*
 * A modal dialog lists the sheet types of one catalogue (site, dig or shore), marks types already
 * present in the project, and fills each row with gate, pit and level counts and the phase
 * choices. On Create the ticked rows go as one spec to PlanViewService.CreateSiteSheetsAsync, and
 * the first created sheet is opened. The three static Show methods all pass through Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalvoFen.Plan;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Chọn và tạo các tờ bản vẽ công trường theo danh mục: mặt bằng thi công (SiteSheetCatalog),
    /// đào đất (DigSheetCatalog) hoặc chống vách (ShoreSheetCatalog). Tờ tạo qua PlanViewService.
    /// </summary>
    public partial class SiteSheetCreateWIN : Window
    {
        /// <summary>
        /// "site", "dig" or "shore" as passed by the Show methods; it chooses how pits are counted
        /// and is sent in the spec.
        /// </summary>
        private readonly string _set;
        private readonly List<SiteSheetPick> _rows;

        private SiteSheetCreateWIN(string set, string header, IEnumerable<SiteSheetType> types)
        {
            InitializeComponent();
            _set = set;
            Title = header;
            TxtHeader.Text = header;
            var existing = ExistingTypes();
            int gates = 0;
            // Gates are layout items whose Param kind is "gate"; any failure leaves the count at
            // 0.
            try { gates = SiteLayoutService.Instance.Doc.Items.Count(i => i.Param?.Kind == "gate"); } catch { }
            // Hố của tài liệu địa hình dự án: tờ đào đếm hố có kế hoạch đào và số đợt đào, tờ chống
            // vách đếm hố có hệ chống và số tầng chống.
            int pits = 0, levels = 0;
            try
            {
                foreach (var p in Terrain.TerrainService.Instance.Doc.Pits)
                {
                    // In the "site" set n stays 0, so pits and levels stay 0. Example: two dug
                    // pits with 3 and 2 stages give pits 2 and levels 5.
                    int n = set == "dig" ? (p.Dig is { On: true } d ? d.Stages.Count : 0)
                          : set == "shore" && p.Shoring is { On: true } sh ? sh.Levels.Count : 0;
                    if (n > 0) { pits++; levels += n; }
                }
            }
            catch { }
            List<Phasing.PhaseView3D.Item> phases;
            // A failing phase filter leaves the phase column with no options instead of stopping
            // the dialog.
            try { phases = Phasing.PhaseView3D.FilterItems(); } catch { phases = new(); }
            ColPhase.ItemsSource = phases;
            _rows = types.Select(t => new SiteSheetPick(t)
            {
                Exists = existing.Contains(t.Id),
                Gates = gates,
                Pits = pits,
                Levels = levels,
                PhaseOptions = phases,
            }).ToList();
            // Rows start ticked only when the type is not yet in the project and the catalogue
            // marks it on by default.
            foreach (var r in _rows) r.On = !r.Exists && r.Type.DefaultOn;
            GridSheets.ItemsSource = _rows;
            // Counts only existing ids that match a row of this catalogue.
            TxtStatus.Text = $"{_rows.Count} loại tờ, {existing.Count(id => _rows.Any(r => r.Type.Id == id))} loại đã có trong dự án.";
        }

        public static void ShowFor(Window? owner) => Open(owner, "site", "Tạo bản vẽ mặt bằng thi công", SiteSheetCatalog.All);
        public static void ShowDigFor(Window? owner) => Open(owner, "dig", "Tạo bản vẽ đào đất", DigSheetCatalog.All);
        public static void ShowShoreFor(Window? owner) => Open(owner, "shore", "Tạo bản vẽ chống vách hố đào", ShoreSheetCatalog.All);

        private static void Open(Window? owner, string set, string header, IEnumerable<SiteSheetType> types)
        {
            var w = new SiteSheetCreateWIN(set, header, types);
            // A hidden owner is not used; the dialog is centred on screen instead.
            if (owner is { IsVisible: true }) w.Owner = owner;
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.ShowDialog();
        }

        private static HashSet<string> ExistingTypes()
        {
            // Sheets with an empty SiteType are ignored; a null sheet list or any exception gives
            // an empty set.
            try { return new HashSet<string>((PlanViewService.Sheets ?? new List<PlanViewDef>()).Select(s => s.SiteType).Where(s => s.Length > 0)); }
            catch (Exception) { return new HashSet<string>(); }
        }

        private async void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // Commits a pending cell edit so ticks and texts typed just before the click are read.
            GridSheets.CommitEdit();
            var picks = _rows.Where(r => r.On).ToList();
            if (picks.Count == 0) { TxtStatus.Text = "Tick ít nhất 1 tờ."; return; }
            // Dates go out as yyyy-MM-dd in the invariant culture, and an empty phase choice goes
            // out as null.
            var spec = new
            {
                set = _set,
                sheets = picks.Select(p => new
                {
                    type = p.Type.Id, code = p.Code, title = p.Title,
                    date = p.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    phase = p.PhaseChoice.Length > 0 ? p.PhaseChoice : null,
                    tpl = p.Type.TplId, tplName = p.Type.TplName,
                }).ToList(),
            };
            // The button stays disabled while the await runs, so a second click cannot send the
            // spec twice; finally turns it back on.
            BtnCreate.IsEnabled = false;
            TxtStatus.Text = "Đang tạo tờ...";
            try
            {
                var (created, updated, first, skipped, err) = await PlanViewService.CreateSiteSheetsAsync(spec);
                // On a service error the message is shown and the dialog stays open.
                if (err != null) { TxtStatus.Text = err; return; }
                TxtStatus.Text = $"Đã tạo {created} tờ, cập nhật {updated} tờ" + (skipped.Count > 0 ? ", bỏ qua: " + string.Join(", ", skipped) : "") + ".";
                if (first != null) await PlanViewService.OpenAsync(first);
                // Setting DialogResult closes the modal dialog after success.
                DialogResult = true;
            }
            catch (Exception ex) { TxtStatus.Text = "Không tạo được bản vẽ: " + ex.Message; }
            finally { BtnCreate.IsEnabled = true; }
        }
    }
}
