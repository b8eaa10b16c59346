/*
 * A modal window that collects the settings for a new estimate: a name, a work type built from
 * group, subtype and level, a province with its labor region and optional ward, and four
 * regulation choices. The constructor fills the combos with defaults, and the selection handlers
 * link group to subtypes and province to labor region and wards. Create checks the name, reads
 * each choice with a fallback, stores the result in Spec and closes with DialogResult true. Cancel
 * or Escape closes with false, so callers should read Spec only after a true result.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace GalvoFen.Estimate
{
    public partial class NewProjectDialog : Window
    {
        /// <summary>
        /// Stays null unless Create succeeds, because only BtnCreate_Click assigns it.
        /// </summary>
        public NewProjectSpec? Spec { get; private set; }

        public NewProjectDialog(string defaultName = "Dự toán mới")
        {
            InitializeComponent();
            InitializeUI(defaultName);

            // Focus is set once the window has loaded, so typing replaces the default name that
            // InitializeUI selected.
            Loaded += (_, _) => TxtName.Focus();
        }

        private void InitializeUI(string defaultName)
        {
            TxtName.Text = defaultName;
            // Selecting all the text lets the user overwrite the default name without clearing it
            // first.
            TxtName.SelectAll();

            CbGroup.ItemsSource = WorkTypeRegistry.Groups;
            CbLevel.ItemsSource = WorkTypeRegistry.Levels;

            // Preselects group "DD", level "III" and province "DT" as the starting values.
            CbGroup.SelectedItem = WorkTypeRegistry.GetGroup("DD");
            CbLevel.SelectedItem = WorkTypeRegistry.GetLevel("III");

            CbProvince.ItemsSource = ProvinceRegistry.All;
            CbLaborRegion.ItemsSource = ProvinceRegistry.LaborRegions;
            CbProvince.SelectedItem = ProvinceRegistry.GetByCode("DT");

            LoadRegulationCombos();
        }

        /// <summary>Nạp danh sách văn bản phí tư vấn, quản lý dự án, chi phí khác và máy thi công.
        /// Mặc định chọn văn bản mới nhất; nếu không có thì chọn phần tử cuối danh sách.</summary>
        private void LoadRegulationCombos()
        {
            // The three fee services need the master database, so without it those combos stay
            // empty. The machine-shift combo below reads its own catalog and still loads.
            var db = App.SharedMasterDb;
            if (db != null)
            {
                // Each service has its own try block, so one failure leaves the other combos
                // filled. The exception is dropped, and the failed combo stays empty or half set.
                try
                {
                    var svc = new ConsultingFeeService(db);
                    var items = svc.GetRegulations(activeOnly: true);
                    CbConsultingReg.ItemsSource = items;
                    // If there is no latest regulation, the last item is used. An empty list gives
                    // null, so nothing is selected.
                    CbConsultingReg.SelectedItem = svc.GetLatestRegulation() ?? items.LastOrDefault();
                }
                catch (Exception)
                {
                }

                try
                {
                    var svc = new ProjectMgmtFeeService(db);
                    var items = svc.GetRegulations(activeOnly: true);
                    CbProjectMgmtReg.ItemsSource = items;
                    CbProjectMgmtReg.SelectedItem = svc.GetLatestRegulation() ?? items.LastOrDefault();
                }
                catch (Exception)
                {
                }

                try
                {
                    var svc = new OtherCostFeeService(db);
                    var items = svc.GetRegulations(activeOnly: true);
                    CbOtherCostReg.ItemsSource = items;
                    CbOtherCostReg.SelectedItem = svc.GetLatestRegulation() ?? items.LastOrDefault();
                }
                catch (Exception)
                {
                }

            }

            // Machine-shift regulation: distinct Regulation values từ catalog.
            try
            {
                var catalog = MachineShiftSpecCatalog.Instance;
                if (catalog != null)
                {
                    var regs = catalog.DistinctRegulations();
                    CbMachineShiftReg.ItemsSource = regs;
                    // Fallback order: the catalog's latest regulation, then the last distinct
                    // value, then the literal "TT13/2021".
                    CbMachineShiftReg.SelectedItem = catalog.LatestRegulation() ?? regs.LastOrDefault() ?? "TT13/2021";
                }
            }
            catch (Exception)
            {
            }
        }

        private void CbGroup_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Any selection that is not a WorkGroup clears the subtype list.
            if (CbGroup.SelectedItem is not WorkGroup group) { CbSubType.ItemsSource = null; return; }
            var subs = WorkTypeRegistry.ForGroup(group.Code).ToList();
            // The list is materialized so its Count can decide whether index 0 exists.
            CbSubType.ItemsSource = subs;
            // Pick first option by default so [Tạo mới] enables immediately.
            CbSubType.SelectedIndex = subs.Count > 0 ? 0 : -1;
        }

        private void CbSubType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // No additional dependent combo any more.
        }

        private void CbProvince_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CbProvince.SelectedItem is not Province province) return;
            // The labor region follows the province's default. If the lookup finds nothing, the
            // user's current choice is kept.
            var lr = ProvinceRegistry.GetLaborRegion(province.DefaultLaborRegion);
            if (lr != null) CbLaborRegion.SelectedItem = lr;
            // Reloading wards clears any ward picked for the previous province.
            LoadWardsFor(province.Code);
        }

        /// <summary>
        /// Reload the Ward combo from master.db for the selected province.
        /// Does NOT auto-pick a ward. User must explicitly choose a ward
        /// or leave the ward empty.
        ///
        /// If loading fails (no master.db, etc.), the ward combo stays empty.
        /// </summary>
        private void LoadWardsFor(string provinceCode)
        {
            // Text is cleared as well as the selection, because BtnCreate_Click falls back to the
            // typed text and would otherwise keep a stale ward.
            CbWard.ItemsSource = null;
            CbWard.SelectedItem = null;
            CbWard.Text = "";

            if (string.IsNullOrEmpty(provinceCode)) return;

            var db = App.SharedMasterDb;
            if (db == null) return; // no master → ward combo stays empty

            try
            {
                var priceSvc = new PriceCatalogService(db, null);
                var wards = priceSvc.GetWards(provinceCode);
                CbWard.ItemsSource = wards;

                // INTENTIONALLY NOT auto-selecting any ward. The user must
                // deliberately pick one.
            }
            catch (Exception)
            {
            }
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first means a name made only of spaces is rejected as empty.
            var name = TxtName.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(name))
            {
                BTMessage.Show("Vui lòng nhập tên dự án.", "Thiếu thông tin", MessageButtons.OK, MessageInfo.Warning);
                TxtName.Focus();
                return;
            }

            var sub = (CbSubType.SelectedItem as WorkSubType)?.Code;
            var lv  = (CbLevel.SelectedItem as WorkLevel)?.Code;
            // With no subtype or level chosen, EncodeCode may return null, and the spec then gets
            // an empty work type.
            var composedCode = WorkTypeRegistry.EncodeCode(sub, lv) ?? "";

            // The province falls back to typed text when no Province item is selected.
            var province = (CbProvince.SelectedItem as Province)?.Code ?? (CbProvince.Text ?? "").Trim();
            // Falls back to "II", the same default NewProjectSpec uses.
            var lr = (CbLaborRegion.SelectedItem as LaborRegion)?.Code ?? "II";

            // Ward: explicit selection only. NEVER auto-bind.
            string? ward = null;
            // A selected item takes priority over typed text. Blank values in both leave ward
            // null, which the spec treats as province-wide.
            if (CbWard.SelectedItem is string selected && !string.IsNullOrWhiteSpace(selected))
                ward = selected.Trim();
            else if (!string.IsNullOrWhiteSpace(CbWard.Text))
                ward = CbWard.Text.Trim();

            // An unselected regulation becomes an empty code, not null.
            var consultingReg = (CbConsultingReg.SelectedItem as ConsultingRegulation)?.Code ?? "";
            var projectMgmtReg = (CbProjectMgmtReg.SelectedItem as ProjectMgmtRegulation)?.Code ?? "";
            var otherCostReg = (CbOtherCostReg.SelectedItem as OtherCostRegulation)?.Code ?? "";
            var machineShiftReg = CbMachineShiftReg.SelectedItem as string ?? "";

            Spec = new NewProjectSpec
            {
                Name = name,
                WorkType = composedCode,
                ProvinceCode = province,
                WardCode = ward,
                LaborRegion = lr,
                ConsultingRegulationCode = consultingReg,
                ProjectMgmtRegulationCode = projectMgmtReg,
                OtherCostRegulationCode = otherCostReg,
                MachineShiftRegulationCode = machineShiftReg
            };
            
            // Spec is set before DialogResult, so a caller that sees true always finds it filled.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TxtName_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Escape in the name box run the Create and Cancel handlers. Marking the key
            // handled stops any further processing of it.
            if (e.Key == Key.Enter) { BtnCreate_Click(sender, e); e.Handled = true; }
            else if (e.Key == Key.Escape) { BtnCancel_Click(sender, e); e.Handled = true; }
        }
    }

    /// <summary>
    /// A plain data carrier passed back to the caller. Its defaults match the dialog's fallbacks:
    /// empty strings, labor region "II" and a null ward.
    /// </summary>
    public class NewProjectSpec
    {
        public string Name { get; set; } = "";
        public string WorkType { get; set; } = "";
        public string ProvinceCode { get; set; } = "";
        /// <summary>District/Ward from master.db; null = province-wide.</summary>
        public string? WardCode { get; set; }
        public string LaborRegion { get; set; } = "II";
        public string ConsultingRegulationCode { get; set; } = "";
        public string ProjectMgmtRegulationCode { get; set; } = "";
        public string OtherCostRegulationCode { get; set; } = "";
        public string MachineShiftRegulationCode { get; set; } = "";
    }
}
